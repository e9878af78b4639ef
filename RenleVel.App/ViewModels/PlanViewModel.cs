using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace RenleVel.App.ViewModels;

/// <summary>
/// One colored line of a change, already parsed.
/// </summary>
public sealed class DiffLine
{
    public DiffLine(DiffKind kind, string oldNumber, string newNumber, string text)
    {
        Kind = kind;
        OldNumber = oldNumber;
        NewNumber = newNumber;
        // An empty text is stored as one space, so Text is never empty.
        Text = text.Length == 0 ? " " : text;
    }

    public DiffKind Kind { get; }
    public string OldNumber { get; }
    public string NewNumber { get; }
    public string Text { get; }
    public bool IsChange => Kind is DiffKind.Add or DiffKind.Remove;

    public string Gutter => Kind switch
    {
        DiffKind.Add => "+",
        DiffKind.Remove => "−",
        _ => "",
    };

    public string KindName => Kind switch
    {
        DiffKind.Add => "added",
        DiffKind.Remove => "removed",
        DiffKind.Hunk => "section",
        _ => "",
    };
}

/// <summary>
/// Turns a planned file's unified diff into <see cref="DiffLine"/> rows. Real change hunks
/// get old/new row numbers; lines before the first hunk are shown as information.
/// </summary>
public static class DiffParser
{
    private static readonly System.Text.RegularExpressions.Regex HunkHeader = new(
        @"^@@ -(?<a>\d+)(?:,\d+)? \+(?<b>\d+)(?:,\d+)? @@",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    public static System.Collections.Generic.IReadOnlyList<DiffLine> Parse(string? diff)
    {
        var lines = new System.Collections.Generic.List<DiffLine>();
        if (string.IsNullOrEmpty(diff))
        {
            return lines;
        }

        // Windows line endings are folded first, so splitting on '\n' leaves no '\r' on any line.
        // A diff that ends with a newline leaves one empty last element, which is skipped below.
        var raw = diff.Replace("\r\n", "\n").Split('\n');
        bool inHunk = false;
        int oldNumber = 0;
        int newNumber = 0;
        for (int index = 0; index < raw.Length; index++)
        {
            var line = raw[index];
            // The old and new counts after the commas are optional and ignored. Only the start
            // numbers are kept. For example, "@@ -10,3 +12,4 @@" followed by a context line, a '-'
            // line and a '+' line numbers them 10/12, then old 11, then new 13.
            var match = HunkHeader.Match(line);
            if (match.Success)
            {
                inHunk = true;
                oldNumber = int.Parse(match.Groups["a"].Value, System.Globalization.CultureInfo.InvariantCulture);
                newNumber = int.Parse(match.Groups["b"].Value, System.Globalization.CultureInfo.InvariantCulture);
                lines.Add(new DiffLine(DiffKind.Hunk, "", "", line));
                continue;
            }

            // Before the first hunk, the "--- " and "+++ " file headers and blank lines are
            // dropped. Any other preamble line is shown as information without row numbers.
            if (!inHunk)
            {
                if (!line.StartsWith("--- ", StringComparison.Ordinal)
                    && !line.StartsWith("+++ ", StringComparison.Ordinal)
                    && line.Length > 0)
                {
                    lines.Add(new DiffLine(DiffKind.Info, "", "", line));
                }
                continue;
            }

            // Only the very last empty element is skipped. A blank line inside a hunk falls
            // through to the context case and advances both counters.
            if (line.Length == 0 && index == raw.Length - 1)
            {
                continue; // trailing newline
            }

            // An empty line is treated like a line starting with a space, which makes it a context
            // line.
            switch (line.Length == 0 ? ' ' : line[0])
            {
                case '+':
                    // The marker character is removed from the shown text. An added line takes the
                    // next new number only.
                    lines.Add(new DiffLine(DiffKind.Add, "", (newNumber++).ToString(System.Globalization.CultureInfo.InvariantCulture), line[1..]));
                    break;
                case '-':
                    lines.Add(new DiffLine(DiffKind.Remove, (oldNumber++).ToString(System.Globalization.CultureInfo.InvariantCulture), "", line[1..]));
                    break;
                case '\\':
                    // A backslash line is shown as information and advances neither counter.
                    lines.Add(new DiffLine(DiffKind.Info, "", "", line[1..].Trim())); // "No newline at end of file"
                    break;
                default:
                    lines.Add(new DiffLine(DiffKind.Context, (oldNumber++).ToString(System.Globalization.CultureInfo.InvariantCulture), (newNumber++).ToString(System.Globalization.CultureInfo.InvariantCulture), line.Length > 0 ? line[1..] : ""));
                    break;
            }
        }
        return lines;
    }
}

/// <summary>
/// One copied file in a library/tools plan row: where it goes and where it came from.
/// </summary>
public sealed record CopiedFileVm(string Path, string From, string Size, string Sha);

/// <summary>
/// One row in the plan's file list. A plan with many new library or tool files would be
/// unreadable as a hundred separate rows; files the assistant copies are grouped
/// by folder into one row whose list shows the original folder of each copy.
/// </summary>
public sealed class PlanFileVm : Infrastructure.ObservableObject
{
    private static readonly System.Text.RegularExpressions.Regex CopySource = new(
        @"^Copy (?<src>.+?) → ",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex ReplaceSource = new(
        @" with (?<src>.+?) \(",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    private bool _viewed;
    private System.Collections.Generic.IReadOnlyList<DiffLine>? _lines;

    private PlanFileVm(string name, string action, bool kit, string purpose, System.Collections.Generic.IReadOnlyList<string> citations)
    {
        Name = name;
        ActionText = action;
        IsKit = kit;
        Purpose = purpose;
        Citations = citations;
    }

    public string Name { get; }
    public string ActionText { get; }
    /// <summary>Whether the file comes from the integration kit rather than from the AI
    /// model proposing an edit.</summary>
    public bool IsKit { get; }
    public string OriginText => IsKit ? "integration kit" : "AI model";
    public string Purpose { get; }
    public System.Collections.Generic.IReadOnlyList<string> Citations { get; }
    public string CitationText =>
        Citations.Count == 0 ? "" : "Follows: " + string.Join(" · ", Citations);
    public bool HasCitations => Citations.Count > 0;
    public bool IsSecret { get; private init; }
    public bool IsGroup { get; private init; }
    public bool IsDiff => !IsSecret && !IsGroup;
    public string DiffText { get; private init; } = "";
    public System.Collections.Generic.IReadOnlyList<DiffLine> Lines
    {
        get
        {
            if (_lines is null)
            {
                // Parsing happens once, on first access; selecting a file reads this through
                // SelectedLines. Until then ChangeCount is 0, so the count text stays empty, and
                // it is raised here so the list item updates.
                _lines = DiffParser.Parse(DiffText);
                ChangeCount = _lines.Count(l => l.IsChange);
                Raise(nameof(ChangeCountText));
                Raise(nameof(ChangeSuffix));
            }
            return _lines;
        }
    }
    public System.Collections.Generic.IReadOnlyList<CopiedFileVm> Copies { get; private init; } = System.Array.Empty<CopiedFileVm>();
    public int FileCount { get; private init; } = 1;

    /// <summary>Changed lines in the diff, computed once when the file is first shown.</summary>
    public int ChangeCount { get; private set; }
    public string ChangeCountText
    {
        get
        {
            return ChangeCount == 0
                ? ""
                : ChangeCount == 1
                    ? "1 changed line"
                    : ChangeCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " changed lines";
        }
    }
    public string ChangeSuffix => ChangeCount == 0 ? "" : " · " + ChangeCountText;

    /// <summary>
    /// What the file's list item announces: "ldkenv.h, Modify, AI model, not viewed".
    /// </summary>
    public string ListAutomationName =>
        Name + ", " + ActionText + ", " + OriginText + ", " + (_viewed ? "viewed" : "not viewed");

    /// <summary>Whether the user has opened this file in the list.</summary>
    public bool Viewed
    {
        get => _viewed;
        set
        {
            // Set reports whether the value changed, so the dependent texts are raised only on a
            // real change.
            if (Set(ref _viewed, value))
            {
                Raise(nameof(ViewedMark));
                Raise(nameof(ListAutomationName));
            }
        }
    }

    /// <summary>✓ once the user has opened the file.</summary>
    public string ViewedMark => _viewed ? "✓" : "";

    public static PlanFileVm FromPreview(Core.Planning.FilePreview file)
    {
        var action = file.Action switch
        {
            Core.Planning.EditAction.Modify => "Modify",
            Core.Planning.EditAction.Create => file.ReplacesExisting ? "Replace" : "Create",
            _ => file.ReplacesExisting ? "Replace (copy)" : "Copy",
        };
        var kit = file.Origin == Core.Planning.EditOrigin.Kit;
        // The assistant shows paths with backslashes, which is how Windows shows them and
        // how the file actually lands; only the plan the model wrote uses forward slashes.
        var name = file.RelativePath.Replace('/', '\\');
        if (file.ContainsSecret)
        {
            return new PlanFileVm(name, action, kit, file.Purpose, file.Citations)
            {
                IsSecret = true,
                SecretNote = "Generated on this computer from the vendor code file. Content not shown and never sent.",
            };
        }
        return new PlanFileVm(name, action, kit, file.Purpose, file.Citations)
        {
            DiffText = file.Diff,
        };
    }

    /// <summary>A group: many files copied unchanged into one project folder.</summary>
    public static PlanFileVm FromCopies(string folder, System.Collections.Generic.IReadOnlyList<Core.Planning.FilePreview> files)
    {
        // Each copied file, with where it came from — pulled out of the generated diff so
        // the row reads from both sides: destination on top, source folder underneath.
        var copies = files.Select(f =>
        {
            // The source comes from the diff's "Copy X → " line, then from a "with X (" replace
            // line, then from the first citation, else it is empty. The lazy match stops at the
            // first " → " or " (".
            var m = CopySource.Match(f.Diff);
            if (!m.Success)
            {
                m = ReplaceSource.Match(f.Diff);
            }
            var from = m.Success ? m.Groups["src"].Value : f.Citations.FirstOrDefault() ?? "";
            // Only the source folder is shown, so "lib/x64/a.dll" becomes "lib\x64". When
            // GetDirectoryName gives null, the text is kept as it was.
            from = System.IO.Path.GetDirectoryName(from.Replace('/', '\\')) ?? from;
            // Hashes are cut to their first 12 characters plus an ellipsis. A shorter hash is kept
            // whole, still with the ellipsis.
            var sha = string.IsNullOrEmpty(f.Sha256)
                ? ""
                : f.Sha256[..System.Math.Min(12, f.Sha256.Length)] + "…";
            return new CopiedFileVm(f.RelativePath.Replace('/', '\\'), from,
                Core.Safety.ByteSize.Format(f.SizeBytes), sha);
        }).ToList();
        // Citations are merged without regard to case, keeping the first spelling seen.
        var citations = files.SelectMany(f => f.Citations).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        return new PlanFileVm(
            folder.Length == 0 ? "(project folder)" : folder + "\\",
            files.Count == 1 ? "Copy 1 file" : $"Copy {files.Count} files",
            true,
            files.Select(f => f.Purpose).FirstOrDefault(p => p.Length > 0) ?? "Files copied from the Sentinel GARRINO installation.",
            citations)
        {
            IsGroup = true,
            Copies = copies,
            FileCount = files.Count,
        };
    }

    /// <summary>The note shown instead of the content of a file that holds a secret.</summary>
    public string SecretNote { get; private init; } = "";
}

/// <summary>
/// The plan: changed files with real colored diffs and change navigation, a frozen
/// artifact after the user decides, or a live approve/reject surface in the first-run flow.
/// </summary>
public sealed class PlanVm : WorkViewModel
{
    private readonly System.Action<Core.Workflow.PlanDecision>? _decide;
    private readonly System.Action? _askChanges;
    private PlanFileVm? _selected;
    private bool _wrap;
    private int _navIndex = -1;

    public PlanVm(Core.Workflow.PlanView plan, bool demoVendorCode, System.Action<Core.Workflow.PlanDecision>? decide, System.Action? askChanges)
    {
        StepIndex = 4;
        Plan = plan;
        _decide = decide;
        _askChanges = askChanges;
        // Rows can be fewer than files. FileCount counts planned files, so 40 copies into one
        // folder plus 2 edits gives 3 rows and "Approve 42 changes".
        Files = new System.Collections.ObjectModel.ObservableCollection<PlanFileVm>(BuildRows(plan.Files));
        FileCount = plan.Files.Count;
        DemoVendorCode = demoVendorCode;
        Warnings = plan.Warnings;
        ChangedNote = plan.ChangedSinceLast.Count == 0 ? ""
            : plan.RepairAttempt > 0
                ? "Changed since the last plan: " + string.Join(", ", plan.ChangedSinceLast) + ". Your earlier approved changes stay applied."
                : $"Changed since revision {System.Math.Max(1, plan.Revision - 1)}: {string.Join(", ", plan.ChangedSinceLast)}.";
        // Change navigation is enabled only while the selected row shows a diff, never for a
        // secret or a group row.
        PreviousCommand = new Infrastructure.RelayCommand(() => Navigate(-1), () => IsEditableDiff);
        NextCommand = new Infrastructure.RelayCommand(() => Navigate(1), () => IsEditableDiff);
        // Selecting the first row already marks it viewed. _decide is assigned above, before this
        // call, so UpdateInfo sees a live page.
        Select(Files.FirstOrDefault());
        if (decide is not null)
        {
            Actions.Add(new Infrastructure.ActionVm("Reject plan", new Infrastructure.RelayCommand(() => decide(Core.Workflow.PlanDecision.Reject)), Infrastructure.ActionKind.Normal));
            Actions.Add(new Infrastructure.ActionVm("Ask for changes", new Infrastructure.RelayCommand(() => askChanges?.Invoke()), Infrastructure.ActionKind.Normal));
            Actions.Add(new Infrastructure.ActionVm("Approve " + FileCount + (FileCount == 1 ? " change" : " changes"), new Infrastructure.RelayCommand(() => decide(Core.Workflow.PlanDecision.Approve)), Infrastructure.ActionKind.Primary));
        }
    }

    /// <summary>The diff pane listens for this and scrolls to the line.</summary>
    public event System.Action<DiffLine>? ScrollToLine;

    public Core.Workflow.PlanView Plan { get; }
    public ObservableCollection<PlanFileVm> Files { get; }
    public int FileCount { get; }
    public bool DemoVendorCode { get; }

    /// <summary>
    /// Copied files are grouped by the folder the assistant copies them into — one row
    /// per folder. Every other file gets a row of its own.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<PlanFileVm> BuildRows(System.Collections.Generic.IReadOnlyList<Core.Planning.FilePreview> files)
    {
        // Each entry is either a single FilePreview or a folder string standing in for its group.
        // The group row therefore sits where the first copy into that folder appeared, and plan
        // order is kept. The group list keeps filling after its placeholder is added, and the row
        // is built only at the end.
        var rows = new System.Collections.Generic.List<object>();
        // Folders are compared case-insensitively, so "Lib" and "lib" land in one row.
        var groups = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Core.Planning.FilePreview>>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            // Only plain copies are grouped. A copy that holds a secret keeps its own row, so it
            // shows the secret note instead of joining a group.
            if (f.Action != Core.Planning.EditAction.CopyFile || f.ContainsSecret)
            {
                rows.Add(f);
                continue;
            }
            var folder = System.IO.Path.GetDirectoryName(f.RelativePath.Replace('/', '\\')) ?? "";
            if (!groups.TryGetValue(folder, out var list))
            {
                list = new System.Collections.Generic.List<Core.Planning.FilePreview>();
                groups[folder] = list;
                rows.Add(folder);
            }
            list.Add(f);
        }
        return rows.Select(o => o is string folder
            ? PlanFileVm.FromCopies(folder, groups[folder])
            : PlanFileVm.FromPreview((Core.Planning.FilePreview)o)).ToList();
    }
    public bool HasWarnings => Warnings.Count > 0;
    public System.Collections.Generic.IReadOnlyList<string> Warnings { get; }
    public string ChangedNote { get; }
    public bool HasChangedNote => ChangedNote.Length > 0;

    public override string Title => Plan.Kind == Core.Workflow.PlanKind.BuildFix
        ? "Proposed fix"
        : "Plan";
    public override string Label => Plan.RepairAttempt > 0
        ? $"Repair attempt {Plan.RepairAttempt}"
        : $"Revision {Plan.Revision}";

    public string Summary => Plan.Summary;
    public bool HasSummary => !string.IsNullOrWhiteSpace(Plan.Summary);
    public string EffectSentence => Plan.EffectSentence;
    public bool HasEffect => !string.IsNullOrWhiteSpace(Plan.EffectSentence);
    public string ChoicesHeader => "Your choices" + (HasEffect ? ": " + Plan.EffectSentence : "");

    /// <summary>
    /// The decisions behind the plan, one row each.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<KeyValueVm> ChoiceLines
    {
        get;
        set;
    } = System.Array.Empty<KeyValueVm>();
    public bool HasChoiceLines => ChoiceLines.Count > 0;
    public string ViewedText => Files.Count(f => f.Viewed) + " of " + Files.Count + " viewed";

    public string SafetyStepText => Plan.SafetyStep;
    public bool HasSafetyStep => !string.IsNullOrWhiteSpace(Plan.SafetyStep);
    /// <summary>How the change is checked, when the plan says so.</summary>
    public string VerificationText =>
        string.IsNullOrWhiteSpace(Plan.Verification) ? "" : "How it is checked: " + Plan.Verification.Trim();
    public bool HasVerification => VerificationText.Length > 0;
    /// <summary>Project changes that accompany the plan.</summary>
    public System.Collections.Generic.IReadOnlyList<string> ProjectChanges => Plan.ProjectChanges;
    public bool HasProjectChanges => Plan.ProjectChanges.Count > 0;
    public string ProjectChangesHeader => "Other changes to your project (" + Plan.ProjectChanges.Count + ")";

    private void UpdateInfo()
    {
        // Only live plans show the viewed count.
        if (_decide is null)
        {
            InfoText = "";
            return;
        }
        InfoText = ViewedText + " · Nothing changes until you approve"
            + (HasSafetyStep ? ". " + Plan.SafetyStep.Trim() : ".");
    }

    /// <summary>
    /// Selecting a file — this is also what marks it viewed. Assignable, so the selection
    /// keeps up with arrow navigation through the list.
    /// </summary>
    public PlanFileVm? Selected
    {
        get => _selected;
        set => Select(value);
    }

    public bool Wrap
    {
        get => _wrap;
        set => Set(ref _wrap, value);
    }

    public bool IsEditableDiff => _selected?.IsDiff ?? false;
    public ICommand PreviousCommand { get; }
    public ICommand NextCommand { get; }

    public System.Collections.Generic.IReadOnlyList<DiffLine> SelectedLines => _selected?.Lines ?? System.Array.Empty<DiffLine>();

    public void Select(PlanFileVm? file)
    {
        // Re-selecting the current file returns early, so its navigation position is not reset.
        if (ReferenceEquals(_selected, file))
        {
            return;
        }
        _selected = file;
        // At -1, both the first Next and the first Previous land on the first change, because
        // Navigate clamps at 0.
        _navIndex = -1;
        if (file is not null)
        {
            file.Viewed = true;
        }
        Raise(nameof(Selected));
        Raise(nameof(IsEditableDiff));
        Raise(nameof(SelectedLines));
        Raise(nameof(ViewedText));
        UpdateInfo();
        // Refresh re-queries the commands' can-execute checks, which depend on the new selection.
        Infrastructure.RelayCommand.Refresh();
    }

    /// <summary>
    /// Selects the file with the given path, or the copy group that holds it, so it opens
    /// in the diff pane — nothing is edited, only shown.
    /// </summary>
    public void SelectByPath(string path)
    {
        var normalized = path.Replace('/', '\\');
        // Row names use backslashes, so the path is normalized first. An exact row match wins over
        // a group that merely contains the path.
        var match = Files.FirstOrDefault(f => string.Equals(f.Name, normalized, System.StringComparison.OrdinalIgnoreCase))
            ?? Files.FirstOrDefault(f => f.IsGroup && f.Copies.Any(c => string.Equals(c.Path, normalized, System.StringComparison.OrdinalIgnoreCase)));
        if (match is not null)
        {
            Select(match);
        }
    }

    private void Navigate(int direction)
    {
        var changes = SelectedLines.Where(l => l.IsChange).ToList();
        if (changes.Count == 0)
        {
            return;
        }
        // The index is clamped rather than wrapped: Next on the last change stays on it.
        _navIndex = System.Math.Max(0, System.Math.Min(changes.Count - 1, _navIndex + direction));
        ScrollToLine?.Invoke(changes[_navIndex]);
    }

    /// <summary>Whoever shows this page wires "Ask for changes" to their own intake.</summary>
    public void AskForChanges()
    {
        _askChanges?.Invoke();
    }

    // Same route as clicking the button — live pages only.
    public void Decide(Core.Workflow.PlanDecision decision)
    {
        _decide?.Invoke(decision);
    }

    public void Freeze()
    {
        IsReadOnly = true;
        // Freezing removes the decision buttons and replaces the info text.
        Actions.Clear();
        InfoText = "The plan was decided.";
    }
}
