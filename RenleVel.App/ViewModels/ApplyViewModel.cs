/*
 * Drives the progress screen for the last step, where an optional backup and an optional git
 * commit run before project files are written. ApplyVm creates one ProgressRowVm per requested
 * step, and Take turns each engine ProgressDetail into that row's state, bar value, text and
 * elapsed time, chosen by the event's phase. The first Applying event closes any safety row still
 * open, Applied sets IsDone, and MarkFailed turns rows left in progress into failed ones. Rows
 * raise change notifications, so bound views follow every update.
 */
using System;
using System.Globalization;
using RenleVel.App.Infrastructure;
using RenleVel.Core.Safety;
using RenleVel.Core.Workflow;

namespace RenleVel.App.ViewModels;

public sealed class ProgressRowVm : ObservableObject
{
    private RowState _state;
    private double _value;
    private bool _indeterminate;
    private string _text = "";
    private string _elapsed = "";

    public ProgressRowVm(string title, string waitingText)
    {
        Title = title;
        _text = waitingText;
    }

    public string Title { get; }

    /// <summary>
    /// Symbol and StateName are computed from _state, so they are raised again only when Set
    /// reports a real change.
    /// </summary>
    public RowState State { get => _state; set { if (Set(ref _state, value)) { Raise(nameof(Symbol)); Raise(nameof(StateName)); } } }
    public string Symbol => _state switch { RowState.Working => "◐", RowState.Done => "✓", RowState.Failed => "✕", _ => "○" };
    public string StateName => _state switch { RowState.Working => "in progress", RowState.Done => "done", RowState.Failed => "failed", _ => "waiting" };

    public string Text { get => _text; set => Set(ref _text, value); }
    public string Elapsed { get => _elapsed; set => Set(ref _elapsed, value); }
    public double Value { get => _value; set => Set(ref _value, value); }
    public bool Indeterminate { get => _indeterminate; set => Set(ref _indeterminate, value); }

    /// <summary>
    /// Under a minute this shows whole seconds (42.7 s gives "42 s"). From one minute on it shows
    /// minutes and zero-padded seconds (125 s gives "2:05"). Hours fold into the minute count, so 1
    /// h 3 min 9 s gives "63:09".
    /// </summary>
    public static string FormatElapsed(TimeSpan span)
        => span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes}:{span.Seconds:00}" : $"{(int)span.TotalSeconds} s";
}

public sealed class ApplyVm : WorkViewModel
{
    private int _changed;
    private bool _done;
    private string _backupFolder = "";
    private string _sizeText = "";
    private string _freeText = "";
    private string _stoppedNote = "";

    public ApplyVm(bool withBackup, bool withCommit, string backupRoot)
    {
        StepIndex = 5;
        WithBackup = withBackup;
        WithCommit = withCommit;
        // The folder is kept only when a backup was requested, so HasBackupInfo stays false
        // otherwise.
        _backupFolder = withBackup ? backupRoot : "";
        if (withBackup) Backup = new ProgressRowVm("Backup", "Waiting to start");
        if (withCommit) Commit = new ProgressRowVm("Git commit", "Waiting to start");
        // The Apply row's waiting text depends on whether a safety step runs first. A
        // BackupVerified event later resets it to "Waiting to start".
        Apply = new ProgressRowVm("Apply", (withBackup || withCommit) ? "Waiting for the safety step" : "Waiting to start");
        InfoText = "Working…";
    }

    public bool WithBackup { get; }
    public bool WithCommit { get; }
    /// <summary>The safety rows shown before any change is written. Each is null
    /// when its step was not asked for.</summary>
    public ProgressRowVm? Backup { get; }
    public ProgressRowVm? Commit { get; }
    public ProgressRowVm Apply { get; }

    public string BackupFolder { get => _backupFolder; set { if (Set(ref _backupFolder, value)) Raise(nameof(HasBackupInfo)); } }
    public string SizeText { get => _sizeText; set { if (Set(ref _sizeText, value)) Raise(nameof(HasBackupInfo)); } }
    public string FreeText { get => _freeText; set => Set(ref _freeText, value); }
    /// <summary>
    /// True only when a backup was requested and either the folder or the size text is non-empty.
    /// That is why the BackupFolder and SizeText setters both raise it.
    /// </summary>
    public bool HasBackupInfo => WithBackup && (_backupFolder.Length > 0 || _sizeText.Length > 0);
    /// <summary>
    /// When both steps are requested, the backup wording wins. When neither is requested, the text
    /// is empty.
    /// </summary>
    public string GateText => WithBackup
        ? "Gate: no project file is written until every backup copy is verified."
        : WithCommit ? "Gate: no project file is written until the snapshot commit is made." : "";

    public override string Title => (WithBackup || WithCommit) ? "Back up, then apply" : "Apply the fix";

    public int Changed { get => _changed; set { if (Set(ref _changed, value)) Raise(nameof(ChangedText)); } }
    /// <summary>
    /// Exactly one file gets singular wording; any other count, zero included, is plural, e.g. "0
    /// project files changed so far."
    /// </summary>
    public string ChangedText => Changed == 1 ? "1 project file changed so far." : Changed.ToString(CultureInfo.InvariantCulture) + " project files changed so far.";

    public string StoppedNote { get => _stoppedNote; set { if (Set(ref _stoppedNote, value)) Raise(nameof(HasStoppedNote)); } }
    public bool HasStoppedNote => _stoppedNote.Length > 0;

    public bool IsDone
    {
        get => _done;
        // Changing IsDone also replaces InfoText, so a message set earlier with SetInfo is
        // overwritten.
        set { if (Set(ref _done, value)) InfoText = value ? "All approved changes applied." : "Working…"; }
    }

    public void SetInfo(string text) => InfoText = text;

    /// <summary>Moves the rows along with the engine's progress events.</summary>
    public void Take(ProgressDetail p)
    {
        // Phases not listed here are ignored. With no Backup row, backup events still fill
        // SizeText and FreeText when preflight data is present.
        switch (p.Phase)
        {
            case ProgressPhase.BackupPreflight:
                if (Backup != null)
                {
                    Backup.State = RowState.Working;
                    Backup.Indeterminate = true;
                    Backup.Text = "Looking at what will be copied…";
                }
                if (p.Preflight != null)
                {
                    // With FileCount 1, no excluded folders and no skipped links, this gives "1
                    // file, <formatted size> · nothing excluded".
                    SizeText = $"{p.Preflight.FileCount} {(p.Preflight.FileCount == 1 ? "file" : "files")}, {ByteSize.Format(p.Preflight.TotalBytes)}"
                        + (p.Preflight.ExcludedFolders.Count == 0 ? " · nothing excluded" : " · excluded: " + string.Join(", ", p.Preflight.ExcludedFolders))
                        + (p.Preflight.SkippedLinks.Count > 0 ? $" · {p.Preflight.SkippedLinks.Count} link(s) not copied" : "");
                    // A null FreeBytes means free space on the backup drive is unknown.
                    FreeText = p.Preflight.FreeBytes == null
                        ? "Free space could not be told"
                        : ByteSize.Format(p.Preflight.FreeBytes.Value) + " free on " + p.Preflight.BackupDrive;
                }
                break;
            case ProgressPhase.BackupCopying:
                if (Backup != null)
                {
                    Backup.State = RowState.Working;
                    // A total of zero or less makes the bar indeterminate and avoids dividing by
                    // zero. Current 30 of Total 120 gives Value 25.
                    Backup.Indeterminate = p.Total <= 0;
                    Backup.Value = p.Total > 0 ? 100.0 * p.Current / p.Total : 0;
                    Backup.Text = $"Copying {p.Current} of {p.Total} files";
                    Backup.Elapsed = ProgressRowVm.FormatElapsed(p.Elapsed);
                }
                break;
            case ProgressPhase.BackupVerifying:
                if (Backup != null)
                {
                    Backup.State = RowState.Working;
                    Backup.Indeterminate = p.Total <= 0;
                    // Unlike copying, verifying with an unknown total shows a full bar (100)
                    // rather than an empty one.
                    Backup.Value = p.Total > 0 ? 100.0 * p.Current / p.Total : 100;
                    Backup.Text = $"Checking every copy with SHA-256… {p.Current} of {p.Total}";
                    Backup.Elapsed = ProgressRowVm.FormatElapsed(p.Elapsed);
                }
                break;
            case ProgressPhase.BackupVerified:
                if (Backup != null)
                {
                    Backup.State = RowState.Done;
                    Backup.Indeterminate = false;
                    Backup.Value = 100;
                    Backup.Text = $"Verified: {p.Current} of {p.Total} files match";
                    Backup.Elapsed = ProgressRowVm.FormatElapsed(p.Elapsed);
                }
                // Once verification finishes, the Apply row drops its "Waiting for the safety
                // step" text.
                Apply.Text = "Waiting to start";
                break;
            case ProgressPhase.Applying:
                // Take never receives progress events for the commit row, so the first Applying
                // event closes it here, together with the backup row if that is still open.
                MarkSafetyDone();
                Apply.State = RowState.Working;
                Apply.Indeterminate = p.Total <= 0;
                Apply.Value = p.Total > 0 ? 100.0 * p.Current / p.Total : 0;
                // Total 40, Current 0 gives "Writing 40 files". Total 40, Current 12 gives
                // "Writing 12 of 40 files". A total of zero or less gives "Writing files".
                Apply.Text = p.Total > 0 && p.Current > 0
                    ? $"Writing {p.Current} of {p.Total} files"
                    : (p.Total > 0 ? $"Writing {p.Total} files" : "Writing files");
                Apply.Elapsed = ProgressRowVm.FormatElapsed(p.Elapsed);
                // Current is the count of files written so far, and it feeds ChangedText.
                Changed = p.Current;
                break;
            case ProgressPhase.Applied:
                Apply.State = RowState.Done;
                Apply.Indeterminate = false;
                Apply.Value = 100;
                Apply.Text = $"Done: {p.Current} of {p.Total} files";
                Apply.Elapsed = ProgressRowVm.FormatElapsed(p.Elapsed);
                Changed = p.Current;
                // Setting IsDone also switches InfoText to the completion message.
                IsDone = true;
                break;
        }
    }

    /// <summary>Marks the safety rows that were part of the plan as done.</summary>
    public void MarkSafetyDone()
    {
        // Rows already Done are skipped, so repeated Applying events don't rewrite them. The
        // backup row's text is left unchanged, keeping its verified message.
        if (Commit != null && Commit.State != RowState.Done)
        {
            Commit.State = RowState.Done;
            Commit.Value = 100;
            Commit.Text = "Snapshot commit made";
        }
        if (Backup != null && Backup.State != RowState.Done)
        {
            Backup.State = RowState.Done;
            Backup.Value = 100;
        }
    }

    public void MarkFailed()
    {
        // Only rows in Working become Failed. Waiting and finished rows keep their state, which
        // leaves just the interrupted step marked.
        foreach (var row in new[] { Backup, Commit, Apply })
            if (row != null && row.State == RowState.Working)
            {
                row.State = RowState.Failed;
                row.Indeterminate = false;
            }
    }
}
