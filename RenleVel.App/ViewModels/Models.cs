using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using RenleVel.App.Infrastructure;
using RenleVel.App.Services;
using RenleVel.Core.Ai;
using RenleVel.Core.Safety;
using RenleVel.Core.Workflow;

namespace RenleVel.App.ViewModels;

public sealed record SafetyOption(SafetyPreference Preference, string Text, bool Enabled, string Reason)
{
    /// <summary>
    /// A list or combo box that shows the item's text displays Text.
    /// </summary>
    public override string ToString() => Text;
}

public sealed class TimelineCardVm
{
    public TimelineCardVm(string text, string subText = "", bool isError = false, ICommand? command = null)
    {
        Text = text;
        SubText = subText;
        IsError = isError;
        Command = command;
    }

    public string Text { get; }
    public string SubText { get; }
    /// <summary>
    /// An empty subtext hides the second line.
    /// </summary>
    public bool HasSubText => SubText.Length > 0;
    public bool IsError { get; }
    public ICommand? Command { get; }
    public bool HasCommand => Command is not null;

    // ✓ is reserved for a finished step; the failed card marks itself with a different glyph.
    public string Symbol => IsError ? "✕ " : "";
}

/// <summary>One step on the page's own progress timeline. Finished steps carry
/// their conclusion as a summary underneath, so the page stays a record of the
/// work and not just its current screen.</summary>
public sealed class TimelineStepVm : ObservableObject
{
    private bool _done;
    private bool _current;
    private bool _viewing;
    private bool _clickable;
    private string _summary = "";

    public ObservableCollection<TimelineCardVm> Cards { get; } = new();

    public TimelineStepVm(int index, string name, Action<int> select)
    {
        Index = index;
        Name = name;
        // The button's CanExecute reads _clickable when it runs, so IsClickable has to refresh the
        // command whenever it changes, or the row keeps its old enabled state.
        SelectCommand = new RelayCommand(() => select(index), () => _clickable);
    }

    public int Index { get; }
    public string Name { get; }
    /// <summary>
    /// Index is zero-based, so index 0 with name "Scan" reads "1. Scan".
    /// </summary>
    public string Label => (Index + 1) + ". " + Name;
    public ICommand SelectCommand { get; }

    public string Summary
    {
        get => _summary;
        // HasSummary and AutomationName are both built from the summary, so both are raised with
        // it.
        set { if (Set(ref _summary, value)) { Raise(nameof(HasSummary)); Raise(nameof(AutomationName)); } }
    }

    /// <summary>The conclusions only show on steps the run has reached.</summary>
    public bool HasSummary => _summary.Length > 0 && (_done || _current);

    public bool IsDone
    {
        get => _done;
        // Mark, HasSummary and AutomationName all depend on _done, so each must be raised or the
        // row shows a stale state.
        set { if (Set(ref _done, value)) { Raise(nameof(Mark)); Raise(nameof(HasSummary)); Raise(nameof(AutomationName)); } }
    }

    public bool IsCurrent
    {
        get => _current;
        // Same dependents as IsDone: a step that becomes current shows its summary and the ● mark.
        set { if (Set(ref _current, value)) { Raise(nameof(Mark)); Raise(nameof(HasSummary)); Raise(nameof(AutomationName)); } }
    }

    public bool IsViewing
    {
        get => _viewing;
        // Nothing derives from IsViewing, so only its own change is raised.
        set => Set(ref _viewing, value);
    }

    public bool IsClickable
    {
        get => _clickable;
        // CanExecute of SelectCommand reads _clickable, so the refresh is what re-enables or
        // disables the row's button.
        set { if (Set(ref _clickable, value)) RelayCommand.Refresh(); }
    }

    /// <summary>Done, current and not-yet steps are told apart by their mark and by their words, never
    /// by position alone: a returned-to step is later than the step that waits on its answer, and a ○
    /// beside a step already done reads as that step not being done yet.</summary>
    public string Mark => _done ? "✓" : _current ? "●" : "○";

    public string StateText => _done ? "done" : _current ? "current step" : "not reached yet";

    // Position, state and the conclusion read as one sentence: this row re-draws as the run moves and
    // carries the conclusion of the step it finished, which reads as the wrong step the moment the
    // words are gone.
    public string AutomationName => Label + ", " + StateText + (HasSummary ? ", " + _summary : "");
}

/// <summary>A button in a dialog shell. <see cref="ActionKind.Danger"/> is the commit that can't be
/// undone; <see cref="IsCancel"/> receives Escape and closes the dialog without committing.</summary>
public sealed class DialogButtonVm
{
    public DialogButtonVm(string text, ICommand command, ActionKind kind = ActionKind.Normal, bool isCancel = false, string? toolTip = null)
    {
        Text = text;
        Command = command;
        Kind = kind;
        IsCancel = isCancel;
        ToolTip = toolTip;
    }

    public string Text { get; }
    public ICommand Command { get; }
    public ActionKind Kind { get; }
    public bool IsCancel { get; }
    public string? ToolTip { get; }
    public bool IsPrimary => Kind == ActionKind.Primary;
    public bool IsDanger => Kind == ActionKind.Danger;
}

/// <summary>What the rest of the application asks when it needs an answer or a confirmation.</summary>
public abstract class DialogVm : ObservableObject
{
    /// <summary>The value a dialog returns when it is closed without one of its own buttons,
    /// as though Escape had been pressed.</summary>
    public virtual object? EscapeResult => null;

    /// <summary>Ends with the dialog's own escape result, as though its window had been closed.</summary>
    public virtual void Escape() => Finish(EscapeResult);

    /// <summary>The window's closing event. Does nothing unless a dialog overrides it.</summary>
    public virtual void WindowClosing() { }

    public string Title { get; protected init; } = "";
    public ObservableCollection<DialogButtonVm> Buttons { get; } = new();
    public double DialogWidth { get; protected init; } = 680;

    /// <summary>When true, the dialog's buttons share one width; when false they keep their own.</summary>
    public bool EqualButtons { get; protected init; }

    /// <summary>The value the caller receives, set by <see cref="Finish"/>.</summary>
    public object? Result { get; protected set; }

    /// <summary>Set by the dialog window; <see cref="Finish"/> invokes it to close the window.</summary>
    public Action? CloseAction { get; set; }

    /// <summary>
    /// Result is set before the window closes, so whatever runs on close already sees the answer.
    /// </summary>
    protected void Finish(object? result)
    {
        Result = result;
        CloseAction?.Invoke();
    }

    protected DialogButtonVm Button(string text, object? result, ActionKind kind = ActionKind.Normal,
                                    bool isCancel = false, string? toolTip = null)
        => new(text, new RelayCommand(() => Finish(result)), kind, isCancel, toolTip);
}

/// <summary>The backend refused or dropped a request. Shows what happened in plain words, what was
/// kept, and what can be done without starting over.</summary>
public sealed class BackendErrorVm : DialogVm
{
    public BackendErrorVm(BackendErrorInfo error, bool answersKept, bool planKept, bool filesChanged)
    {
        Error = error;
        var name = error.DisplayName;
        var (title, explanation) = Describe(error, name);
        Title = title;
        Explanation = explanation;

        var kept = new List<string>();
        if (answersKept) kept.Add("your answers");
        if (planKept) kept.Add("the plan");
        // Two items are joined with "and". With both kept and no files changed this gives "Kept:
        // your answers and the plan. Nothing in your project was changed."
        KeptText = (kept.Count > 0 ? "Kept: " + string.Join(" and ", kept) + ". " : "")
                 + (filesChanged ? "Your project already has the approved changes; roll back is still available."
                                : "Nothing in your project was changed.");
        Details = error.Message;
        // When the message holds no request id, RequestId is "" and the copied text carries no
        // Request ID line.
        var match = RequestIdPattern.Match(error.Message);
        RequestId = match.Success ? match.Value : "";
        EqualButtons = true;
        DialogWidth = 700;
        // DetailsText is read at click time, not when the command is built.
        CopyCommand = new RelayCommand(() => TryCopy(DetailsText));

        Buttons.Add(Button("Cancel the request", BackendErrorChoice.Cancel, isCancel: true));
        Buttons.Add(Button("Retry " + name, BackendErrorChoice.Retry));
        if (error.CanChangeModel)
        {
            OtherModels = error.OtherModels;
            // Starting empty keeps "Retry with this model" disabled until a model is picked or
            // typed.
            _modelText = "";
            ModelNote = error.OtherModels.Count > 0
                ? name + " refused " + error.Model + ". Choose another model, or type a model ID, and send the request again. The model saved in Settings stays as it is."
                : name + " refused " + error.Model + " and listed no other model. Type a model ID and send the request again. The model saved in Settings stays as it is.";
            // Retry stays disabled until the trimmed text is non-empty and differs from the
            // refused model. The comparison is ordinal, so a change of letter case alone counts as
            // a different model.
            Buttons.Add(new DialogButtonVm("Retry with this model",
                new RelayCommand(() => Finish(BackendErrorChoice.ChangeModel(_modelText.Trim())),
                                 () => _modelText.Trim().Length > 0
                                       && !string.Equals(_modelText.Trim(), error.Model, StringComparison.Ordinal))));
        }
        // SwitchNote is assigned on every pass, so with several alternatives it holds the note of
        // the last one.
        foreach (var alternative in error.Alternatives)
        {
            if (alternative.Usable)
            {
                Buttons.Add(Button("Switch to " + alternative.DisplayName + "…", BackendErrorChoice.Switch(alternative.Id)));
                SwitchNote = "Switching sends the same items to " + alternative.DisplayName + ". You confirm what it receives first.";
            }
            else
            {
                // An unusable alternative still shows as a button, always disabled, with its
                // reason as the tooltip.
                Buttons.Add(new DialogButtonVm("Switch to " + alternative.DisplayName + "…",
                                               new RelayCommand(() => { }, () => false), toolTip: alternative.Reason));
                SwitchNote = alternative.DisplayName + " can't be used now: " + alternative.Reason;
            }
        }
    }

    /// <summary>
    /// Unknown kinds fall through to the server's own message as the explanation.
    /// </summary>
    private static (string Title, string Explanation) Describe(BackendErrorInfo e, string name) => e.Kind switch
    {
        AiErrorKind.QuotaExceeded => (name + " usage limit reached", "The " + name + " account has used up its budget. Retrying won't help until the budget is reset or raised by its owner."),
        AiErrorKind.RateLimit => (name + " is receiving too many requests", name + " asked to slow down. Waiting a moment and retrying usually works."),
        AiErrorKind.Network => (name + " could not be reached", "The connection to " + name + " failed. Check your network or VPN connection, then retry."),
        AiErrorKind.Timeout => (name + " did not answer in time", name + " took too long to answer. Retrying often works."),
        AiErrorKind.Unauthorized => (name + " did not accept the credential", "The token or API key for " + name + " is missing or no longer valid. Enter a new one in Settings; retrying won't help before that."),
        AiErrorKind.Forbidden => (name + " refused the request", "The " + name + " account is not allowed to use this service or model. Retrying won't help; ask the owner of the account or choose another model."),
        AiErrorKind.ModelUnavailable => (name + " could not find the address or model", "Check the base address and the model in Settings. Retrying won't help before that."),
        AiErrorKind.Server => (name + " had a problem", "The service reported an error on its side. Retrying often works after a short wait."),
        AiErrorKind.InvalidResponse => (name + " sent an answer that could not be used", "Retrying may give a usable answer."),
        _ => (name + " is not set up for this request", e.Message),
    };

    /// <summary>The request id a server put in its error, when there is one, in its own terms.</summary>
    private static readonly System.Text.RegularExpressions.Regex RequestIdPattern =
        new(@"\b(?:req_[A-Za-z0-9]+|[Rr]equest[ _-]?[Ii][Dd][:= ]+[A-Za-z0-9_\-]+)",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    public BackendErrorInfo Error { get; }
    public bool CanChangeModel => Error.CanChangeModel;
    public IReadOnlyList<string> OtherModels { get; } = Array.Empty<string>();
    /// <summary>The sentence under the model choice: what was refused and how to retry with another model.</summary>
    public string ModelNote { get; } = "";
    public bool HasOtherModels => OtherModels.Count > 0;
    public string? SelectedOther
    {
        // Only an exact match with a listed model selects it in the list; typed text that matches
        // none shows no selection.
        get => OtherModels.Contains(_modelText) ? _modelText : null;
        // Null or empty is ignored, so clearing the list selection does not wipe what was typed.
        set { if (!string.IsNullOrEmpty(value)) ModelText = value; }
    }

    private string _modelText = "";
    /// <summary>The model the retry will ask the same backend for — a listed one or one typed here.</summary>
    public string ModelText
    {
        get => _modelText;
        // Null becomes "", and the retry command is refreshed because its CanExecute reads this
        // text.
        set { if (Set(ref _modelText, value ?? "")) { Raise(nameof(SelectedOther)); RelayCommand.Refresh(); } }
    }
    public string Explanation { get; }
    public string KeptText { get; }
    public string SwitchNote { get; } = "";
    public bool HasSwitchNote => SwitchNote.Length > 0;
    public string Details { get; }
    public string RequestId { get; }

    /// <summary>What the copy button puts on the clipboard: the server's own sentence and, when
    /// there is one, its request id, so support can match the attempt on their side.</summary>
    public string DetailsText => Details + (RequestId.Length > 0 ? System.Environment.NewLine + "Request ID: " + RequestId : "");
    public ICommand CopyCommand { get; }
    /// <summary>
    /// Escape and closing the window count as cancelling the request.
    /// </summary>
    public override object EscapeResult => BackendErrorChoice.Cancel;

    /// <summary>Copies the full sentence; a busy or missing clipboard is not worth failing the copy.</summary>
    private static void TryCopy(string text)
    {
        // Clipboard.SetText throws COMException when another process holds the clipboard.
        try
        {
            System.Windows.Clipboard.SetText(text);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Nothing else waits on this; the sentence is still here to read or select.
        }
    }
}

/// <summary>A row of the rollback confirmation: a file the rollback restores, a composite sitting beside
/// it (never written, and not in the count), or a file the integration created.</summary>
public sealed class RollbackRowVm
{
    public RollbackRowVm(string path, string state, string kind, ICommand? viewDifference)
    {
        Path = path;
        State = state;
        Kind = kind;
        ViewDifference = viewDifference;
    }

    public string Path { get; }
    public string State { get; }
    /// <summary>"restore" | "kept" | "created" | ""</summary>
    public string Kind { get; }

    /// <summary>
    /// "created" and an empty kind both fall through to "·".
    /// </summary>
    public string Symbol => Kind switch { "restore" => "✓", "kept" => "!", _ => "·" };
    public ICommand? ViewDifference { get; }
    public bool HasDifference => ViewDifference is not null;
}

/// <summary>The rollback confirmation: what changes, what it restores, what it keeps. It opens before
/// anything is touched.</summary>
public sealed class RollbackVm : DialogVm
{
    public RollbackVm(string safetyText, string verifiedText, IReadOnlyList<RollbackRowVm> restore,
                      IReadOnlyList<RollbackRowVm> created, bool createdHoldSecret, string? problem)
    {
        Title = "Roll back the integration";
        SafetyText = safetyText;
        VerifiedText = verifiedText;
        Restore = restore;
        Created = created;
        Problem = problem ?? "";
        DialogWidth = 780;
        // With a problem there is nothing to roll back, so Close is both the default button and
        // the Escape button.
        if (problem is not null)
        {
            Buttons.Add(Button("Close", RollbackChoice.None, ActionKind.Primary, isCancel: true));
            return;
        }
        Buttons.Add(Button("Keep the changes", RollbackChoice.None, isCancel: true));
        // With no created files there is nothing to delete, so the single Roll back maps to
        // KeepCreated and carries the Danger kind itself.
        if (created.Count == 0)
        {
            Buttons.Add(Button("Roll back", RollbackChoice.KeepCreated, ActionKind.Danger));
        }
        else
        {
            // Keeping created files is not marked Danger; only the delete option below is.
            Buttons.Add(Button(createdHoldSecret
                                   ? "Roll back, keep the created files (the vendor code file stays)"
                                   : "Roll back, keep the created files",
                               RollbackChoice.KeepCreated));
            // With three created files this reads "Roll back and delete the 3 created files".
            Buttons.Add(Button(created.Count == 1
                                   ? "Roll back and delete the created file"
                                   : "Roll back and delete the " + created.Count + " created files",
                               RollbackChoice.DeleteCreated, ActionKind.Danger));
        }
    }

    public string SafetyText { get; }
    public string VerifiedText { get; }
    public IReadOnlyList<RollbackRowVm> Restore { get; }
    public IReadOnlyList<RollbackRowVm> Created { get; }
    public string Problem { get; }
    public bool HasProblem => Problem.Length > 0;
    public bool HasRestore => Restore.Count > 0;
    public bool HasCreated => Created.Count > 0;
    /// <summary>
    /// Escape and closing the window both keep the changes.
    /// </summary>
    public override object EscapeResult => RollbackChoice.None;
}

/// <summary>What changed in one file of the main folder since the integration. Opened from the rollback
/// confirmation, before anything is rolled back.</summary>
public sealed class DifferenceVm : DialogVm
{
    public DifferenceVm(string path, string diff)
    {
        Title = "What changed in " + path + " since the integration";
        Path = path;
        Lines = DiffParser.Parse(diff);
        DialogWidth = 860;
        // Close returns null, the same value as the inherited escape result, so every way out ends
        // alike.
        Buttons.Add(Button("Close", null, ActionKind.Primary, isCancel: true));
    }

    public string Path { get; }
    public IReadOnlyList<DiffLine> Lines { get; }
    public string Lead => "Removed lines are the integration's text; added lines are what the file has now.";
}

/// <summary>A confirmation that build output — which can name the project folder and its files — goes to
/// the active backend, with exactly what is sent shown first. Cancel is the default.</summary>
public sealed class BuildOutputVm : DialogVm
{
    public BuildOutputVm(BuildOutputDisclosure disclosure)
    {
        Disclosure = disclosure;
        Title = "Send the build output to " + disclosure.BackendDisplayName + "?";
        // Cancel returns false, the same as EscapeResult, so closing the window never sends.
        Buttons.Add(Button("Cancel", false, isCancel: true));
        Buttons.Add(Button("Send and propose a fix", true, ActionKind.Primary));
    }

    public BuildOutputDisclosure Disclosure { get; }
    /// <summary>
    /// With no files the sentence ends at the build output; otherwise the file names follow,
    /// separated by commas.
    /// </summary>
    public string Lead => $"To propose a fix (repair attempt {Disclosure.RepairAttempt}), {Disclosure.BackendDisplayName} (model {Disclosure.Model}) receives exactly this build output"
                          + (Disclosure.Files.Count > 0 ? ", plus the current text of " + string.Join(", ", Disclosure.Files) + "." : ".");
    public string Address => Disclosure.BackendAddress ?? "No valid address is set. Enter it in Settings.";
    public string Text => Disclosure.Text;
    public string Note => "Local paths were shortened to the project folder. Secrets and the vendor code are not included. Nothing is sent unless you choose Send.";
    public override object EscapeResult => false;
}

/// <summary>What left the machine, to whom, and what the answers changed.</summary>
public sealed class ReceiptVm : DialogVm
{
    public ReceiptVm(TransferReceipt receipt)
    {
        Receipt = receipt;
        Title = "Transfer receipt";
        Buttons.Add(Button("Close", null, ActionKind.Primary, isCancel: true));
    }

    public TransferReceipt Receipt { get; }
    /// <summary>
    /// The receipt stores UTC; it is shown in local time as HH:mm:ss, so 14:05:09 rather than 2:05
    /// PM.
    /// </summary>
    public string Sent => PurposeText(Receipt.Purpose) + " at " + Receipt.TimeUtc.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
    public string To => Receipt.BackendDisplayName + " · " + Receipt.Model;
    public string Address => Receipt.Address ?? "(not recorded)";
    public bool HasRequestId => !string.IsNullOrWhiteSpace(Receipt.RequestId);
    public string RequestId => Receipt.RequestId ?? "";
    public IReadOnlyList<string> Items => Receipt.ItemsSent;
    public string Answers => Receipt.AnswersEffect;
    public bool HasAnswers => !string.IsNullOrWhiteSpace(Receipt.AnswersEffect);

    public static string PurposeText(TransferPurpose purpose) => purpose switch
    {
        TransferPurpose.ChangeRequest => "Change request sent",
        TransferPurpose.FixRequest => "Build output sent",
        _ => "Sent",
    };
}

/// <summary>One item a request would send, with what it is, why it is there, and — on demand, for a
/// user file — exact text of what would leave the machine.</summary>
public sealed class DisclosedItemVm : ObservableObject
{
    private bool _expanded;

    public DisclosedItemVm(DisclosedFile file)
    {
        File = file;
        ToggleCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
    }

    public DisclosedFile File { get; }
    public string Path => File.RelativePath;
    public string KindText => File.Kind switch
    {
        DisclosedFileKind.VendorSource => "Your file",
        DisclosedFileKind.KitSample or DisclosedFileKind.GarrinoSampleExcerpt => "Sentinel GARRINO sample",
        DisclosedFileKind.KitReference or DisclosedFileKind.GarrinoApiPage => "Sentinel GARRINO API reference",
        DisclosedFileKind.Answers => "Your request and answers",
        DisclosedFileKind.ProjectSummary => "What the assistant found in your project",
        _ => "",
    };
    public string Reason => File.Reason;
    /// <summary>
    /// A file with no lines shows only its size. One line reads "1 line". Counts use the invariant
    /// culture.
    /// </summary>
    public string SizeText => ByteSize.Format(File.Bytes) + (File.Lines > 0 ? " · " + File.Lines.ToString(System.Globalization.CultureInfo.InvariantCulture) + (File.Lines == 1 ? " line" : " lines") : "");
    public string Preview => File.PreviewText;
    public bool HasPreview => !string.IsNullOrEmpty(File.PreviewText);

    /// <summary>
    /// Both toggle texts depend on _expanded and are raised with it.
    /// </summary>
    public bool IsExpanded { get => _expanded; set { if (Set(ref _expanded, value)) { Raise(nameof(ToggleText)); Raise(nameof(ToggleAutomationName)); } } }
    public string ToggleText => _expanded ? "Hide" : "View what is sent";
    public string ToggleAutomationName => (_expanded ? "Hide what is sent of " : "View what is sent of ") + File.RelativePath;
    public ICommand ToggleCommand { get; }
}

/// <summary>The page that shows what a request would send, and to whom, before it is sent. Cancel
/// leaves the request unsent.</summary>
public sealed class DisclosureVm : WorkViewModel
{
    public DisclosureVm(Disclosure disclosure, Action<bool> decide)
    {
        // Places this page after the answers page, which uses 2.
        StepIndex = 3;
        Disclosure = disclosure;
        Items = new ObservableCollection<DisclosedItemVm>(disclosure.Files.Select(f => new DisclosedItemVm(f)));
        InfoText = $"Sends {disclosure.Files.Count} items to {disclosure.BackendDisplayName}. Nothing in your project changes.";
        // This page is not a dialog; Cancel reaches the caller only through decide(false).
        Actions.Add(new("Cancel", new RelayCommand(() => decide(false))));
        Actions.Add(new("Send to " + disclosure.BackendDisplayName, new RelayCommand(() => decide(true)),
                         ActionKind.Primary));
    }

    public Disclosure Disclosure { get; }
    public ObservableCollection<DisclosedItemVm> Items { get; }

    /// <summary>
    /// The heading turns into a receipt only after a send has been recorded and the page is
    /// read-only.
    /// </summary>
    public string Heading => IsReadOnly && _sentText.Length > 0 ? "Transfer receipt" : "Review what is sent";
    public string ReadyText => $"Ready to send to {Disclosure.BackendDisplayName} (model {Disclosure.Model}). Nothing has been sent yet.";

    private string _sentText = "";
    /// <summary>Set once the request has been sent: what left and to whom.</summary>
    public string SentText { get => _sentText; set { if (Set(ref _sentText, value)) { Raise(nameof(HasSentText)); Raise(nameof(Heading)); } } }
    public bool HasSentText => _sentText.Length > 0;
    public string Address => Disclosure.BackendAddress ?? "No valid address is set. Enter it in Settings.";
    /// <summary>
    /// N0 with the invariant culture groups thousands with commas: 12345 reads "About 12,345
    /// tokens".
    /// </summary>
    public string TokenText => "About " + Disclosure.EstimatedTokens.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " tokens";
    public bool HasStaysLocal => Disclosure.StaysLocal.Count > 0;

    /// <summary>Everything the assistant keeps on this computer, followed by what it never sends.</summary>
    public string StaysLocalText => string.Join(" ", Disclosure.StaysLocal) + " " + Disclosure.Never;
    /// <summary>
    /// Heading depends on IsReadOnly, so it is raised whenever that changes.
    /// </summary>
    protected override void OnReadOnlyChanged() => Raise(nameof(Heading));
}

/// <summary>The answers collected before the request for change is made. They stay on this page so the
/// person can see what the assistant was told, and for the rest of the run.</summary>
public sealed class ChoicesVm : WorkViewModel
{
    public ChoicesVm(IReadOnlyList<KeyValueVm> lines, string effect)
    {
        StepIndex = 2;
        Lines = lines;
        Effect = effect;
        InfoText = "Your answers are kept for this run.";
    }

    public IReadOnlyList<KeyValueVm> Lines { get; }
    public string Effect { get; set; }
    public bool HasEffect => Effect.Length > 0;
}
