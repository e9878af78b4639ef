/*
 * Drives the build step and the final report step of the workflow as bindable view models. While
 * the build runs, BuildVm takes progress through TakeProgress. It ends with SetFailed, which gets
 * a BuildResult and the decision actions, or with SetFinished, which gets a BuildReport. Either
 * one assigns State, whose setter re-raises the derived status properties, and fills the build,
 * tests, excerpt and output texts. ReportVm is built once from the integration report and workflow
 * outcome and derives its title, checklist, file rows and action buttons in its constructor.
 * ReportedFileVm and CheckItemVm are its rows, and ReportCommands bundles the commands its buttons
 * run.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using RenleVel.App.Infrastructure;
using RenleVel.Core.Building;
using RenleVel.Core.Safety;
using RenleVel.Core.Workflow;

namespace RenleVel.App.ViewModels;

/// <summary>
/// Step 6 of 7: the approved changes are in the project and are now being built. When the
/// build fails or is stopped, the user chooses how to continue.
/// </summary>
public sealed class BuildVm : WorkViewModel
{
    /// <summary>
    /// Holds the enum's default value until SetFailed or SetFinished assigns a state.
    /// </summary>
    private BuildState _state;
    private string _progressText = "Building the project";
    private string _elapsed = "";
    private string _buildText = "";
    private string _testsText = "Waiting for the build";
    private string _excerpt = "";
    private string _output = "";
    private string _summary = "";

    public BuildVm()
    {
        StepIndex = 6;
        InfoText = "Building…";
        ManualText = "To do, with and without a protection key: see the checklist in the report.";
    }

    public BuildState State
    {
        get => _state;
        private set
        {
            // The status properties below have no backing fields of their own, so they are
            // re-raised only when Set reports an actual change of state; otherwise bindings to
            // them would keep showing the old state.
            if (Set(ref _state, value))
            {
                Raise(nameof(IsRunning));
                Raise(nameof(IsFailed));
                Raise(nameof(BuildStatusWord));
                Raise(nameof(BuildStatusSymbol));
                Raise(nameof(ShowDecision));
            }
        }
    }

    public bool IsRunning => _state is BuildState.Running;
    /// <summary>
    /// Stopped counts as failed, so the decision panel also appears when the user stopped the
    /// build.
    /// </summary>
    public bool IsFailed => _state is BuildState.Failed or BuildState.Stopped;

    /// <summary>The "what would you like to do?" decision exists only once the build stopped.</summary>
    public bool ShowDecision => IsFailed;

    /// <summary>
    /// Partial is only reached through SetFinished with a successful partial check; NotAvailable
    /// and any other value fall to the last arm.
    /// </summary>
    public string BuildStatusWord => _state switch
    {
        BuildState.Running => "Running",
        BuildState.Failed => "Failed",
        BuildState.Stopped => "Stopped",
        BuildState.Passed => "Passed",
        BuildState.Partial => "Partial check passed",
        _ => "Not available"
    };

    public string BuildStatusSymbol => _state switch
    {
        BuildState.Running => "◐",
        BuildState.Failed or BuildState.Stopped => "✕",
        BuildState.Passed or BuildState.Partial => "✓",
        _ => "!"
    };

    public string ProgressText
    {
        get => _progressText;
        set => Set(ref _progressText, value);
    }

    public string Elapsed
    {
        get => _elapsed;
        set => Set(ref _elapsed, value);
    }

    public string BuildText
    {
        get => _buildText;
        private set => Set(ref _buildText, value);
    }

    public string TestsText
    {
        get => _testsText;
        private set => Set(ref _testsText, value);
    }

    public string ManualText { get; }

    /// <summary>The decisive lines from the build output, shown when the build failed.</summary>
    public string Excerpt
    {
        get => _excerpt;
        private set
        {
            // HasExcerpt is computed from _excerpt, so it must be raised whenever the excerpt
            // changes, for example when SetFinished clears it.
            if (Set(ref _excerpt, value))
			{
				Raise(nameof(HasExcerpt));
			}
        }
    }

    public bool HasExcerpt => _excerpt.Length > 0;

    /// <summary>The complete output of the build, freely scrollable, always available.</summary>
    public string Output
    {
        get => _output;
        private set
        {
            if (Set(ref _output, value))
            {
                Raise(nameof(HasOutput));
            }
        }
    }

    public bool HasOutput => _output.Length > 0;

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    /// <summary>
    /// Assigned only in SetFailed; the environment properties below are computed from it and raised
    /// by hand there.
    /// </summary>
    private BuildEnvironmentProblem? _environment;

    /// <summary>
    /// Why the build failed when it is not a fault of the user's approved changes: the
    /// environment problem of a failed build, never set when the user stopped the build.
    /// </summary>
    public string EnvironmentText => _environment is { } p
        ? "This is a problem of this computer, not of the integration. " + p.Title + ". " + p.Advice
        : "";

    public bool HasEnvironmentText => _environment is not null;

    /// <summary>The link that goes with the environment problem, when there is one.</summary>
    public string EnvironmentLink => _environment?.Link ?? "";
    public bool HasEnvironmentLink => EnvironmentLink.Length > 0;
    /// <summary>
    /// A new command is created on every read; it asks the shell to open the link, and if no
    /// handler is available or the process cannot start, the exception is ignored and nothing
    /// opens.
    /// </summary>
    public ICommand OpenLinkCommand => new RelayCommand(() =>
    {
        if (HasEnvironmentLink)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = EnvironmentLink,
                    UseShellExecute = true
                });
            }
            catch (System.ComponentModel.Win32Exception) { }
            catch (InvalidOperationException) { }
        }
    });
    /// <summary>
    /// Clipboard access can fail with a COMException while another process holds the clipboard; the
    /// copy is then silently skipped.
    /// </summary>
    public ICommand CopyLinkCommand => new RelayCommand(() =>
    {
        try { Clipboard.SetText(EnvironmentLink); }
        catch (System.Runtime.InteropServices.COMException) { }
    });

    /// <summary>The explanation above the decision: what stopping means and that nothing is lost.</summary>
    public string DecisionNote => State == BuildState.Stopped
        ? "You stopped the build. Your project still has the approved changes. Choose how to continue: build again through a fix request, keep the files, or roll back from the backup."
        : _environment is not null
            ? "Your project still has the approved changes. Choose Build again once the computer is ready, keep the files as they are, or roll back from the backup. Asking the AI for a fix would not help here."
            : "Your project still has the approved changes. Choose how to continue: ask the AI for a fix, keep the files as they are, or roll back from the backup. For a fix request you first see and confirm the exact build output that is sent; the AI answers with changed files and you review the new differences before anything in your project changes.";

    /// <summary>
    /// Called repeatedly while the build runs; the phase picks the wording, e.g. Text "Restoring
    /// packages" outside Testing gives BuildText "Running: Restoring packages…" and InfoText
    /// "Building…".
    /// </summary>
    public void TakeProgress(ProgressDetail p)
    {
        ProgressText = p.Text;
        Elapsed = ProgressRowVm.FormatElapsed(p.Elapsed);
        BuildText = (p.Phase == ProgressPhase.Testing ? "Running the project tests: " : "Running: ") + p.Text + "…";
        InfoText = p.Phase == ProgressPhase.Testing ? "Testing…" : "Building…";
    }

    public void SetFailed(BuildResult result, IReadOnlyList<ActionVm> decisions)
    {
        State = result.Stopped ? BuildState.Stopped : BuildState.Failed;
        // A stopped build never carries an environment problem, so DecisionNote falls to its
        // stopped wording and no environment text or link appears.
        _environment = result.Stopped ? null : result.EnvironmentProblem;
        // The environment properties have no setter to notify, so each one is raised explicitly
        // after _environment changes.
        Raise(nameof(EnvironmentText));
        Raise(nameof(HasEnvironmentText));
        Raise(nameof(EnvironmentLink));
        Raise(nameof(HasEnvironmentLink));
        Summary = result.Summary;
        // Only the first sentence of the summary is shown, e.g. "Compile error. See output." gives
        // "Failed · Compile error.".
        BuildText = result.Stopped ? "Stopped before it finished" : "Failed · " + FirstSentence(result.Summary);
        TestsText = result.Tests.HasInformation
            ? result.Tests.Describe()
            : "Not run (the build failed)";
        Excerpt = ExtractExcerpt(result);
        Output = FullOutput(result);
        // DecisionNote depends on both State and _environment, and neither setter path raises it,
        // so it is raised here after both are final.
        Raise(nameof(DecisionNote));
        InfoText = result.Stopped ? "Build stopped." : "Build failed.";
        // The previous buttons are replaced by exactly the decisions passed in, in their given
        // order.
        Actions.Clear();
        foreach (ActionVm decision in decisions)
        {
            Actions.Add(decision);
		}
	}

	/// <summary>
	/// Ends the step without a decision: the actions are cleared, and the report Kind strings "not
	/// available" and "partial check" select special states while any other kind is a normal build.
	/// </summary>
	public void SetFinished(BuildReport report)
	{
		Actions.Clear();
		Summary = report.Summary;
		// Verdict example: Succeeded false with Kind "partial check" gives "Failed · " plus the
		// summary's first sentence; Kind "not available" only changes the wording when Succeeded
		// is false.
		BuildText = (report.Succeeded ? (report.Kind == "partial check" ? "Partial check passed" : "Passed") : (report.Kind == "not available" ? "Not available" : "Failed")) + " · " + FirstSentence(report.Summary);
		switch (report.Kind)
		{
		case "not available":
			State = BuildState.NotAvailable;
			break;
		case "partial check":
			// A partial check that did not succeed is shown as an ordinary failure.
			State = report.Succeeded ? BuildState.Partial : BuildState.Failed;
			break;
		default:
			State = report.Succeeded ? BuildState.Passed : BuildState.Failed;
			break;
		}
		// Null tests or outcome "not run" show the description as "Not run", or "None found" when
		// it is empty; any outcome other than "failed" and "not run" is shown as passed.
		TestsText = 
			report.Tests != null && report.Tests.Outcome != "not run" 
				? (report.Tests.Outcome == "failed" ? "Failed · " + report.Tests.Description : "Passed · " + report.Tests.Description) 
				: ((report.Tests?.Description?.Length > 0) ? "Not run · " + report.Tests?.Description : "None found · the project has no test project");
		// Only the last command is available here, so the output panel shows that single line or
		// nothing.
		Output = string.IsNullOrEmpty(report.LastCommand) ? "" : "> " + report.LastCommand;
		// Clearing the excerpt hides the failure excerpt from an earlier SetFailed through
		// HasExcerpt.
		Excerpt = "";
		InfoText = report.Succeeded ? "Build passed." : "Build did not pass.";
	}

	/// <summary>
	/// Cuts after the first ". " and keeps the period, e.g. "Build failed. See log." gives "Build
	/// failed."; text without ". ", or starting with it, is returned whole after trimming.
	/// </summary>
	private static string FirstSentence(string text)
    {
        string t = text.Trim();
        int end = t.IndexOf(". ", StringComparison.Ordinal);
        return end > 0 ? t[..(end + 1)] : t;
    }

    /// <summary>Every step with its complete output, in order — the build without omissions.</summary>
    private static string FullOutput(BuildResult result)
    {
        // Each step contributes "> " plus its command line, its trimmed output tail and a blank
        // line; the final TrimEnd drops the last blank line, and no steps give an empty string.
        var sb = new System.Text.StringBuilder();
        foreach (BuildStep step in result.Steps)
        {
            sb.Append("> ").AppendLine(step.CommandLine);
            sb.AppendLine(step.OutputTail.TrimEnd());
            sb.AppendLine();
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Looks only at steps with a nonzero exit code or a timeout, so a failure with no such step
    /// yields an empty excerpt and HasExcerpt stays false.
    /// </summary>
    private static string ExtractExcerpt(BuildResult result)
    {
        var lines = result.Steps
            .Where(s => s.ExitCode != 0 || s.TimedOut)
            .SelectMany(s => s.OutputTail.Replace("\r\n", "\n").Split('\n'))
            .Select(l => l.TrimEnd())
            .Where(l => l.Length > 0)
            .ToList();
        // The pattern needs whole words, so "error:" or "Build FAILED" match while "errors" or
        // "ERROR" do not; at most the first six matching lines are kept.
        var decisive = lines
            .Where(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"\b(error|Error|FAILED|Failed|fatal)\b"))
            .Take(6)
            .ToList();
        // When no line matches, the last six non-empty lines of the failing steps are shown
        // instead.
        var shown = decisive.Count > 0 ? decisive : lines.TakeLast(6).ToList();
        return string.Join(Environment.NewLine, shown);
    }
}

/// <summary>One generated or changed project file of the test integration.</summary>
public sealed class ReportedFileVm(ReportedFile file, ICommand? show)
{
    public ReportedFile File { get; } = file;
    public string Path => File.Path;
    /// <summary>
    /// Combines the file's action and origin, e.g. "created · generated".
    /// </summary>
    public string Note => File.Action + " · " + File.Origin;
    public ICommand? ShowCommand { get; } = show;
    /// <summary>
    /// Rows whose showFile call returned null show no link.
    /// </summary>
    public bool HasLink => ShowCommand is not null;
}

/// <summary>One line of the manual license checklist.</summary>
public sealed class CheckItemVm(string lead, string text) : ObservableObject
{
    /// <summary>
    /// Set raises the change so a bound checkbox and the view stay in step when the user ticks an
    /// item.
    /// </summary>
    private bool _checked;

    public string Lead { get; } = lead;
    public string Text { get; } = text;

    public bool IsChecked
    {
        get => _checked;
        set => Set(ref _checked, value);
    }
}

/// <summary>The final step: what was changed, how it was built and what is left to check by hand.</summary>
public sealed class ReportVm : WorkViewModel
{
    public ReportVm(IntegrationReport report, WorkflowOutcome outcome, bool rolledBack,
        string rollbackNote, bool demoVendorCode, Func<string, ICommand?> showFile,
        ReportCommands commands)
    {
        StepIndex = 7;
        Report = report;
        Outcome = outcome;
        RolledBack = rolledBack;
        RollbackNote = rollbackNote;
        DemoVendorCode = demoVendorCode;
        // A rollback decides the title regardless of the final state; a completed run counts as
        // finished only when the build succeeded or was not available.
        Title = rolledBack
            ? "Rolled back"
            : outcome.FinalState switch
            {
                WorkflowState.Completed => report.Build.Succeeded || report.Build.Kind == "not available"
                    ? "Integration finished" : "Integration applied, check the build",
                WorkflowState.Cancelled => "The run was stopped",
                _ => "The run ended with a problem"
            };
        // Holds at most two items, one per non-blank testing instruction, in the order with key
        // then without key.
        Checklist = new ObservableCollection<CheckItemVm>();
        if (!string.IsNullOrWhiteSpace(report.HowToTestWithKey))
        {
            Checklist.Add(new CheckItemVm("With a protection key: ", report.HowToTestWithKey.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(report.HowToTestWithoutKey))
        {
            Checklist.Add(new CheckItemVm("Without a protection key: ", report.HowToTestWithoutKey.Trim()));
        }

        // showFile is called once per changed file path to get that row's optional show command.
        Files = report.ChangedFiles.Select(f => new ReportedFileVm(f, showFile(f.Path))).ToList();
        Commands = commands;
        InfoText = string.IsNullOrWhiteSpace(report.SessionLogPath)
            ? ""
            : "The report is saved next to the session log.";
        // The safety record is preferred, with the commit record as fallback.
        SafetyRecord? safety = outcome.SafetyRecord ?? outcome.CommitRecord;
        // The backup folder can only be opened for a backup-kind record with a non-empty folder
        // path.
        CanOpenBackup = safety is { Kind: SafetyKind.Backup, BackupFolder.Length: > 0 };
        // Rollback is offered only if none happened yet, a safety record exists and at least one
        // change was applied.
        bool canRollback = !rolledBack
                           && safety is not null
                           && outcome.ApplyResult?.Applied is { Count: > 0 };
        // Buttons appear in this order: Copy, Save, optional Open backup folder, optional Roll
        // back, and New request last as the primary action.
        Actions.Add(new ActionVm("Copy report", commands.Copy));
        Actions.Add(new ActionVm("Save report…", commands.Save));
        if (CanOpenBackup)
		{
			Actions.Add(new ActionVm("Open backup folder", commands.OpenBackup));
		}
		if (canRollback)
        {
            Actions.Add(new ActionVm("Roll back…", commands.Rollback, ActionKind.Danger));
        }

        Actions.Add(new ActionVm("New request", commands.NewRequest, ActionKind.Primary));
    }

    public IntegrationReport Report { get; }
    public WorkflowOutcome Outcome { get; }
    public bool RolledBack { get; }
    public string RollbackNote { get; }
    public bool HasRollbackNote => RollbackNote.Length > 0;
    public bool DemoVendorCode { get; }
    public bool CanOpenBackup { get; }
    public override string Title { get; }
    public string Summary => Report.Summary;
    public bool HasSummary => !string.IsNullOrWhiteSpace(Report.Summary);
    public ObservableCollection<CheckItemVm> Checklist { get; }
    public bool HasChecklist => Checklist.Count > 0;
    public IReadOnlyList<ReportedFileVm> Files { get; }
    public ReportCommands Commands { get; }
    public IReadOnlyList<string> Warnings => Report.Warnings;
    public bool HasWarnings => Report.Warnings.Count > 0;

    public string DemoText =>
        "Not ready to ship: demo vendor code. This build uses the demo vendor code and the demo library, which give no real protection. " +
        "Before release: run the assistant again, choose your own vendor code file at the vendor code question, and approve the replacement.";

    public string VendorCodeText => Report.VendorCodeInUse.Trim();
    public bool HasVendorCode => VendorCodeText.Length > 0;

    public string BuildText
    {
        get
        {
            BuildReport b = Report.Build;
            // "not available" is checked before Succeeded, so such a build never reads as passed,
            // e.g. a failed normal build reads "Did not pass · " plus its trimmed summary.
            string verdict = b.Kind == "not available" ? "Not available"
                : b.Succeeded ? (b.Kind == "partial check" ? "Partial check passed" : "Passed") : "Did not pass";
            return verdict + " · " + b.Summary.Trim();
        }
    }

    public string TestsText
    {
        get
        {
            TestReport? t = Report.Build.Tests;
            // Same mapping as BuildVm.SetFinished: null or "not run" tests show the description or
            // "None found", "failed" shows failure, any other outcome shows passed.
            return t is null || t.Outcome == "not run"
                ? (t?.Description is { Length: > 0 } d ? "Not run · " + d : "None found · the project has no test project")
                : t.Outcome == "failed"
                    ? "Failed · " + t.Description
                    : "Passed · " + t.Description;
        }
    }

    /// <summary>
    /// Lists each backend as display name and model, e.g. two backends give "A · m1, B · m2".
    /// </summary>
    public string BackendText => Report.Backends.Count == 0
        ? "No AI backend was used."
        : string.Join(", ", Report.Backends.Select(b => b.DisplayName + " · " + b.Model));

    public string SafetyText => Report.SafetyDescription;
    public IReadOnlyList<string> Citations => Report.Citations;
    public bool HasCitations => Report.Citations.Count > 0;
    /// <summary>
    /// Blank undo instructions become an empty string so the view can hide them.
    /// </summary>
    public string UndoText => string.IsNullOrWhiteSpace(Report.HowToUndo) ? "" : Report.HowToUndo.Trim();

    /// <summary>
    /// Builds a new list on every read, report notes first and session choices after; HasNotes
    /// builds it again to count.
    /// </summary>
    public IReadOnlyList<string> Notes => [.. Report.Notes, .. Report.SessionChoices];
    public bool HasNotes => Notes.Count > 0;
    public string SessionLogPath => Report.SessionLogPath;

    public string ChecklistText
    {
        get
        {
            // Produces copyable plain text: a heading, then one "[ ] " line per checklist item
            // with its lead and text, trailing newline trimmed.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Manual license checks");
            foreach (CheckItemVm item in Checklist)
            {
                sb.Append("[ ] ").Append(item.Lead).AppendLine(item.Text);
            }

            return sb.ToString().TrimEnd();
        }
    }
}

/// <summary>The actions of the report step.</summary>
public sealed record ReportCommands(
    ICommand Copy,
    ICommand Save,
    ICommand OpenBackup,
    ICommand Rollback,
    ICommand NewRequest,
    ICommand CopyChecklist);
