using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using RenleVel.App.Infrastructure;
using RenleVel.App.Services;
using RenleVel.App.Views;
using RenleVel.Core.Ai;
using RenleVel.Core.Building;
using RenleVel.Core.Planning;
using RenleVel.Core.Requests;
using RenleVel.Core.Safety;
using RenleVel.Core.Workflow;

namespace RenleVel.App.ViewModels;

/// <summary>
/// The main window: the prompt bar that starts a request, the timeline of the run's steps, and the page
/// of the step at work. The engine reaches it through <see cref="DesktopInteraction"/>, always on the
/// window's thread; each question and decision is a page whose answer goes back through a callback.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// The index of each name is the page's StepIndex. StepOf and the fixed _pages indices (2 to 6)
    /// depend on this order.
    /// </summary>
    private static readonly string[] StepNames =
        ["Request", "Inspect", "Questions", "What is sent", "Plan", "Back up and apply", "Build", "Report"];

    private readonly AppServices _services;
    /// <summary>
    /// One page per step; showing a new page for a step replaces the old one.
    /// </summary>
    private readonly WorkViewModel?[] _pages = new WorkViewModel?[StepNames.Length];
    private readonly ReportCommands _reportCommands;

    private WorkViewModel? _work;
    private int _current;
    private int _viewing;
    private string _requestText = "";
    private string _folder = "";
    private bool _commitPossible = true;
    private SafetyOption _selectedSafety;
    private BackendInfo? _selectedBackend;
    private string _selectedModel = "";
    private IReadOnlyList<string> _models = [];
    private bool _running;
    private bool _canStopNow;
    private string _statusText = "";
    private Action<string>? _revise;
    private CancellationTokenSource? _cts;

    // What the run has told so far; reset by each request.
    private string _runFolder = "";
    private bool _withBackup = true;
    private bool _withCommit;
    private string _backupRoot = "";
    private bool _demoVendorCode;
    private int _asked;
    private readonly List<string> _answerLines = [];
    private readonly List<KeyValueVm> _chosen = [];
    private readonly List<string> _effects = [];
    private bool _planApproved;
    private readonly Dictionary<string, string> _integrationText = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<WorkflowState, string> _stateMessages = [];
    private RollbackState? _rollbackState;
    private WorkflowOutcome? _outcome;
    private ReportVm? _report;

    public MainViewModel(AppServices services)
    {
        _services = services;
        Steps = StepNames.Select((name, index) => new TimelineStepVm(index, name, ViewStep)).ToList();
        SafetyOptions = MakeSafetyOptions();
        // The last option, "Choose each time", is the default and the fallback.
        _selectedSafety = SafetyOptions[^1];
        // While revising, Send stays enabled during a run, because the remark goes to the running
        // engine.
        SendCommand = new RelayCommand(Send, () => IsRevising || (!_running && RequestText.Trim().Length > 0));
        StopCommand = new RelayCommand(Stop, () => CanStop);
        BrowseFolderCommand = new RelayCommand(BrowseFolder, () => !_running);
        SettingsCommand = new RelayCommand(OpenSettings, () => !_running);
        NewRequestCommand = new RelayCommand(NewRequest, () => !_running);
        // Built once and shared by every ReportVm. They read _report when run, so they act on the
        // latest report.
        _reportCommands = new ReportCommands(
            new RelayCommand(() => TryCopy(_report?.Report.ToMarkdown() ?? "")),
            new RelayCommand(SaveReport),
            new RelayCommand(OpenBackupFolder),
            new RelayCommand(RollbackFromReport, () => !_running),
            NewRequestCommand,
            new RelayCommand(() => TryCopy(_report?.ChecklistText ?? "")));
        LoadBackends();
        // Runs after LoadBackends so the first page shows the chosen backend and model.
        NewRequest();
    }

    // ------------------------------------------------------------------ what the window binds

    /// <summary>The page shown in the work area.</summary>
    public WorkViewModel? Work
    {
        get => _work;
        private set => Set(ref _work, value);
    }

    public IReadOnlyList<TimelineStepVm> Steps { get; }

    public string RequestText
    {
        get => _requestText;
        // Refresh keeps Send's enabled state in step with the text.
        set { if (Set(ref _requestText, value ?? "")) RelayCommand.Refresh(); }
    }

    /// <summary>The folder selector: the source folder of the next request.</summary>
    public string Folder
    {
        get => _folder;
        set
        {
            if (!Set(ref _folder, value ?? ""))
            {
                return;
            }

            // No folder counts as commit-possible. Otherwise git decides, and the options are
            // rebuilt. A selected Commit falls back to "Choose each time" for a folder that is not
            // a repository.
            _commitPossible = _folder.Length == 0 || _services.Git.GetStatus(_folder).IsRepository;
            var preference = _selectedSafety.Preference;
            SafetyOptions = MakeSafetyOptions();
            Raise(nameof(SafetyOptions));
            _selectedSafety = SafetyOptions.FirstOrDefault(o => o.Preference == preference && o.Enabled) ?? SafetyOptions[^1];
            Raise(nameof(SelectedSafety));
            (Work as FirstRunVm)?.RefreshExamples();
        }
    }

    public IReadOnlyList<SafetyOption> SafetyOptions { get; private set; }

    public SafetyOption SelectedSafety
    {
        get => _selectedSafety;
        set
        {
            // A disabled option is ignored, so Commit cannot be chosen outside a repository.
            if (value is { Enabled: true } && Set(ref _selectedSafety, value))
            {
                (Work as FirstRunVm)?.RefreshExamples();
            }
        }
    }

    /// <summary>The AI backends the next request can go to.</summary>
    public IReadOnlyList<BackendInfo> Backends { get; private set; } = [];

    public BackendInfo? SelectedBackend
    {
        get => _selectedBackend;
        set
        {
            // Models and model are reset only when the backend really changes.
            if (!Set(ref _selectedBackend, value))
            {
                return;
            }

            Models = value?.AllowedModels.Select(m => m.Id).ToList() ?? [];
            SelectedModel = value?.SelectedModel ?? "";
        }
    }

    /// <summary>The models the policy allows for the chosen backend.</summary>
    public IReadOnlyList<string> Models
    {
        get => _models;
        private set => Set(ref _models, value);
    }

    /// <summary>The model of the next request; a typed model ID is used as well.</summary>
    public string SelectedModel
    {
        get => _selectedModel;
        set => Set(ref _selectedModel, value ?? "");
    }

    private bool IsRunning
    {
        get => _running;
        set
        {
            if (Set(ref _running, value))
            {
                Raise(nameof(IsIdle));
                RelayCommand.Refresh();
            }
        }
    }

    /// <summary>The prompt bar can take a new request.</summary>
    public bool IsIdle => !_running;

    /// <summary>After "Ask for changes" the prompt bar takes the remark for the plan.</summary>
    private bool IsRevising => _revise is not null;

    public string PromptHint => IsRevising
        ? "Describe what should change in the plan, then press Enter."
        : "Type a request, for example: integrate a license check when the application starts.";

    private bool CanStop => _running && _canStopNow;

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public ICommand SendCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand BrowseFolderCommand { get; }
    public ICommand SettingsCommand { get; }
    public ICommand NewRequestCommand { get; }

    // ------------------------------------------------------------------ the prompt bar

    private List<SafetyOption> MakeSafetyOptions() =>
    [
        new(SafetyPreference.Backup, "Backup copy", true, ""),
        new(SafetyPreference.Commit, "Git commit", _commitPossible, _commitPossible ? "" : "The source folder is not a git repository."),
        new(SafetyPreference.ChooseEachTime, "Choose each time", true, ""),
    ];

    private void LoadBackends()
    {
        var active = _services.Selection.ActiveBackendId();
        Backends = _services.Workflow.DescribeBackends();
        Raise(nameof(Backends));
        // Cleared first so the setter below always runs and reloads the models, even when the same
        // backend is chosen again.
        _selectedBackend = null;
        // The active backend is matched by ID ignoring case, otherwise the first one; with no
        // backends the selection is null.
        SelectedBackend = Backends.FirstOrDefault(b => string.Equals(b.Id, active, StringComparison.OrdinalIgnoreCase))
                          ?? Backends.FirstOrDefault();
    }

    private void BrowseFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the source folder of your application" };
        if (Dialogs.Pick(dialog) == true)
        {
            Folder = dialog.FolderName;
        }
    }

    private void OpenSettings()
    {
        // Only a confirmed dialog reloads. The first page is rebuilt to show the new status; any
        // other page is left alone.
        if (Dialogs.Show(new SettingsVm(_services)) is not true)
        {
            return;
        }

        _services.Relocate();
        LoadBackends();
        if (Work is FirstRunVm)
        {
            NewRequest();
        }
    }

    private void Send()
    {
        // While revising, Send only hands the remark to the plan and never starts a run. An empty
        // remark keeps revising.
        if (_revise is { } revise)
        {
            var remark = RequestText.Trim();
            if (remark.Length == 0)
            {
                return;
            }

            // Revising ends before the callback, so the prompt bar is back to normal before the
            // engine continues.
            EndRevise();
            RequestText = "";
            revise(remark);
            return;
        }

        var text = RequestText.Trim();
        if (text.Length > 0 && !_running)
        {
            // Not awaited: StartAsync catches the run's failures itself and shows them as the end
            // page.
            _ = StartAsync(text);
        }
    }

    private void Stop()
    {
        // Cancel only signals the engine. The open page is frozen at once so it cannot be answered
        // after Stop.
        _cts?.Cancel();
        EndRevise();
        if (Work is PlanVm plan)
        {
            plan.Freeze();
        }
        else if (Work is QuestionsVm or DisclosureVm)
        {
            Work.IsReadOnly = true;
            Work.Actions.Clear();
        }

        StatusText = "Stopping…";
    }

    private void EndRevise()
    {
        _revise = null;
        Raise(nameof(PromptHint));
        RelayCommand.Refresh();
    }

    // ------------------------------------------------------------------ the run

    /// <summary>The first page: examples and whether the GARRINO install and the backend are ready.</summary>
    private void NewRequest()
    {
        Reset();
        var garrino = _services.Garrino;
        var garrinoText = garrino.IsFound
            ? "Sentinel GARRINO " + (garrino.Version ?? "") + " found at " + garrino.Root
            : garrino.NotFoundMessage ?? "Sentinel GARRINO was not found. Choose its folder in Settings.";
        var backendProblem = BackendProblem(SelectedBackend);
        // BackendProblem returns a message for a null backend, so with no problem SelectedBackend
        // is set.
        var backendText = backendProblem ?? SelectedBackend!.DisplayName + " · " + SelectedModel;
        // The context is a function so the examples read the safety choice and commit possibility
        // each time they refresh.
        Show(new FirstRunVm(() => new ExampleContext(SelectedSafety.Preference, _commitPossible),
            example => RequestText = example.Text, garrinoText, garrino.IsFound, backendText, backendProblem is null));
    }

    private string? BackendProblem(BackendInfo? backend)
    {
        if (backend is null)
        {
            return "No AI backend is set up. Open Settings.";
        }

        if (backend.AddressProblem is { Length: > 0 } address)
        {
            return address;
        }

        if (SelectedModel.Length == 0)
        {
            return "No model is chosen for " + backend.DisplayName + ". Open Settings.";
        }

        // A failure to read the key becomes a message on the first page instead of an exception.
        try
        {
            return string.IsNullOrEmpty(_services.Credentials.GetSecret(backend.Id))
                ? "No key is stored for " + backend.DisplayName + ". Open Settings."
                : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return "The key for " + backend.DisplayName + " could not be read: " + ex.Message;
        }
    }

    private void Reset()
    {
        // Dropping all pages means no step of an earlier run can be opened from the timeline.
        Array.Clear(_pages);
        foreach (var step in Steps)
        {
            step.Summary = "";
            step.Cards.Clear();
        }

        _current = 0;
        _viewing = 0;
        _runFolder = "";
        _asked = 0;
        _answerLines.Clear();
        _chosen.Clear();
        _effects.Clear();
        _planApproved = false;
        _integrationText.Clear();
        _stateMessages.Clear();
        _rollbackState = null;
        _outcome = null;
        _report = null;
        _demoVendorCode = false;
        _backupRoot = _services.Settings.BackupRoot;
        StatusText = "";
    }

    /// <summary>What Send does before the engine starts: the request page, the prompt bar locked.</summary>
    private void Begin(string requestText)
    {
        Reset();
        RequestText = "";
        var parsed = RequestParser.Parse(requestText);
        // The folder selector wins over a folder named in the request. With "Choose each time",
        // the request's safety step decides: Both gives backup and commit, none gives backup only.
        _runFolder = Folder.Length > 0 ? Folder : parsed.SourceFolder ?? "";
        (_withBackup, _withCommit) = SelectedSafety.Preference switch
        {
            SafetyPreference.Commit => (false, true),
            SafetyPreference.Backup => (true, false),
            _ => (parsed.SafetyStep is not SafetyStep.Commit, parsed.SafetyStep is SafetyStep.Commit or SafetyStep.Both),
        };
        _canStopNow = true;
        IsRunning = true;
        StatusText = "Reading the request…";
        // The page shows the selector's folder, not the one taken from the request text.
        Show(new UnderstandVm(requestText, Folder, SelectedSafety.Text));
    }

    /// <summary>Starts the engine on a worker thread and returns while it runs.</summary>
    private async Task StartAsync(string requestText)
    {
        Begin(requestText);
        // The workflow is read after Relocate, so the run uses the relocated services.
        _services.Relocate();
        var workflow = _services.Workflow;
        var preferences = new RunPreferences
        {
            Safety = SelectedSafety.Preference,
            SourceFolder = Folder.Length > 0 ? Folder : null,
            BackendId = SelectedBackend?.Id,
            Model = SelectedModel.Trim().Length > 0 ? SelectedModel.Trim() : null,
        };
        // _cts is set for Stop and disposed when the run ends. The finally clears it so a later
        // Stop never touches a disposed source.
        using var cts = _cts = new CancellationTokenSource();
        // Captured here, before Task.Run, so the engine's calls come back to the window's
        // dispatcher.
        var interaction = new DesktopInteraction(this, Dispatcher.CurrentDispatcher);
        try
        {
            // The engine runs on a pool thread; the await resumes on the window thread, where
            // Finish changes bindings.
            var outcome = await Task.Run(() => workflow.RunAsync(requestText, preferences, interaction, cts.Token));
            Finish(outcome);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Tells the user whether files were already changed and which record keeps the earlier
            // state.
            var changed = _rollbackState?.SafetyRecord is { } record && _rollbackState.ApplyResult?.Applied.Count > 0
                ? " Files were already changed; " + record.Description + " keeps the state from before."
                : "";
            End(EndKind.Failed, "The run failed", ex.Message + changed);
        }
        finally
        {
            _cts = null;
        }
    }

    /// <summary>Where the run ended: the report when the project was changed, otherwise the end page.</summary>
    private void Finish(WorkflowOutcome outcome)
    {
        _outcome = outcome;
        // Without a report the run ends on the end page. Its title is the last progress message of
        // the final state without the trailing period, or else the state's name.
        if (outcome.Report is null)
        {
            var kind = outcome.FinalState switch
            {
                WorkflowState.Cancelled => EndKind.Stopped,
                WorkflowState.Declined => EndKind.Declined,
                WorkflowState.Unsupported => EndKind.Unsupported,
                _ => EndKind.Failed,
            };
            var title = _stateMessages.TryGetValue(outcome.FinalState, out var message)
                ? message.TrimEnd('.')
                : outcome.FinalState.ToString();
            End(kind, title, outcome.Message);
            return;
        }

        (_pages[6] as BuildVm)?.SetFinished(outcome.Report.Build);
        // The build page is given its final status first, so going back to step 6 shows it.
        IsRunning = false;
        EndRevise();
        // A plan undone during apply shows the report as rolled back.
        ShowReport(outcome, _rollbackState?.RolledBack == true, "");
        StatusText = "";
    }

    private void End(EndKind kind, string title, string message)
    {
        IsRunning = false;
        EndRevise();
        StatusText = "";
        Show(new EndVm(_current, kind, title, message, NewRequestCommand));
    }

    private void ShowReport(WorkflowOutcome outcome, bool rolledBack, string rollbackNote)
    {
        Show(_report = new ReportVm(outcome.Report, outcome, rolledBack, rollbackNote, _demoVendorCode, ShowFile, _reportCommands));
    }

    // ------------------------------------------------------------------ what the engine says (window thread)

    /// <summary>↔ <see cref="IVendorInteraction.Progress"/>: the step moves and its page opens.</summary>
    public void OnEngineProgress(WorkflowState state, string message)
    {
        StatusText = message;
        _stateMessages[state] = message;
        // Stop is unavailable while files are applied; later progress details can change it again
        // through CanStopNow.
        _canStopNow = state != WorkflowState.Applying;
        RelayCommand.Refresh();
        // States without a step leave the timeline summaries unchanged.
        if (StepOf(state) is { } step)
        {
            Steps[step].Summary = message;
        }

        switch (state)
        {
            case WorkflowState.Inspected:
                Show(new InspectVm(_runFolder));
                break;
            case WorkflowState.Disclosure:
                // The questions page of step 2 is replaced by a summary of the choices without
                // being shown; it appears when step 2 is clicked.
                if (_pages[2] is QuestionsVm)
                {
                    _pages[2] = new ChoicesVm(_chosen.ToList(), string.Join(" · ", _effects));
                }
                break;
            case WorkflowState.Planning:
                Show(new WaitingVm(4, "Planning with the AI", message));
                break;
            case WorkflowState.SafetyStep:
                Show(new ApplyVm(_withBackup, _withCommit, _backupRoot));
                break;
            case WorkflowState.Applying:
                // An unfinished apply page is reused; otherwise a new one without backup or commit
                // rows is shown.
                if (_pages[5] is not ApplyVm { IsDone: false } apply)
                {
                    Show(apply = new ApplyVm(false, false, ""));
                }
                // The stop is recognised by this exact prefix of the engine's message.
                if (message.StartsWith("Stop was requested", StringComparison.Ordinal))
                {
                    apply.StoppedNote = message;
                }
                break;
            case WorkflowState.Verifying:
                (_pages[5] as ApplyVm)?.MarkSafetyDone();
                Show(new BuildVm());
                break;
        }
    }

    private static int? StepOf(WorkflowState state) => state switch
    {
        WorkflowState.Received or WorkflowState.Understood => 0,
        WorkflowState.Inspected => 1,
        WorkflowState.Clarifying => 2,
        WorkflowState.Disclosure => 3,
        WorkflowState.Planning or WorkflowState.AwaitingApproval => 4,
        WorkflowState.SafetyStep or WorkflowState.Applying => 5,
        WorkflowState.Verifying or WorkflowState.BuildStopped => 6,
        WorkflowState.Reporting => 7,
        _ => null,
    };

    /// <summary>↔ <see cref="IVendorInteraction.Say"/>: the inspection's findings fill its page; anything else
    /// is a card on the current step.</summary>
    public void OnEngineSay(string message)
    {
        // The findings are recognised by their opening words; every other message becomes a card.
        if (Work is InspectVm inspect && message.StartsWith("I looked at your project", StringComparison.Ordinal))
        {
            inspect.SetSummary(message);
            return;
        }

        // Cards go to the step the run is at, not the one being viewed.
        Steps[_current].Cards.Add(new TimelineCardVm(message));
    }

    /// <summary>↔ <see cref="IVendorInteraction.AskAsync"/>: a page of questions; the folder questions belong
    /// to the request step, the interview to step 2.</summary>
    public void ShowQuestions(IReadOnlyList<Question> questions, Action<IReadOnlyList<Answer>> answered)
    {
        // Folder questions go to step 0, numbered from 1, without earlier answers; other questions
        // go to step 2 and continue the count.
        var conflict = questions.Any(q => q.Topic is "SourceFolder" or "SourceFolderConflict");
        // A question asked again had its answer refused: only the answers the engine accepted stay listed.
        _answerLines.RemoveAll(line => questions.Any(q => line.StartsWith(q.Text + " ", StringComparison.Ordinal)));
        // A chosen line belongs to a question when its label is the question's text.
        _chosen.RemoveAll(line => questions.Any(q => q.Text == line.Label));
        // Declared first so the callback can refer to the page it belongs to.
        QuestionsVm? page = null;
        page = new QuestionsVm(conflict ? 0 : 2, questions, conflict ? 1 : _asked + 1,
            conflict ? [] : _answerLines.ToList(), conflict,
            answers =>
            {
                // The page is frozen before answering, so a second click cannot answer twice. The
                // answers are remembered before the engine resumes.
                page!.IsReadOnly = true;
                page.Actions.Clear();
                Remember(page, conflict);
                answered(answers);
            },
            Stop);
        if (conflict)
        {
            // A folder conflict is shown with the request page it concerns.
            page.Understand = _pages[0] as UnderstandVm;
        }

        Show(page);
    }

    /// <summary>Keeps what the answers tell the later pages: the folder, the safety step, the vendor code.</summary>
    private void Remember(QuestionsVm page, bool conflict)
    {
        if (!conflict)
        {
            // _asked numbers the first question of the next page.
            _asked += page.Questions.Count;
            _answerLines.AddRange(page.AnswerLines());
            _chosen.AddRange(page.ChosenLines());
            if (page.Effect.Length > 0)
            {
                _effects.Add(page.Effect);
            }
        }

        foreach (var question in page.Questions)
        {
            var option = question.Selected;
            switch (question.Question.Topic)
            {
                case "SourceFolder":
                    // Spaces and surrounding quotes are removed, so a quoted path becomes the bare
                    // path.
                    _runFolder = question.TextAnswer.Trim().Trim('"');
                    break;
                case "SourceFolderConflict" when option is not null:
                    _runFolder = option.Label;
                    break;
                // Only the backup and commit options change the safety step; any other answer
                // leaves it as it was.
                case "SafetyStep" or "SafetyConflict" when option?.Id is "backup" or "commit":
                    (_withBackup, _withCommit) = (option.Id == "backup", option.Id == "commit");
                    break;
                case "BackupFolder" when option is not null:
                    // Only the free-text option takes a typed folder; any other option goes back
                    // to the folder from the settings.
                    _backupRoot = option.RequiresFreeText ? option.FreeText.Trim() : _services.Settings.BackupRoot;
                    break;
                case "VendorCode" when option is not null:
                    // The badge marks the demo vendor code; the report and plan pages warn about
                    // it.
                    _demoVendorCode = option.HasBadge;
                    break;
            }

            // "use-backup" switches to backup only, whatever the question's topic.
            if (option?.Id == "use-backup")
            {
                (_withBackup, _withCommit) = (true, false);
            }
        }
    }

    /// <summary>↔ <see cref="IVendorInteraction.ConfirmDisclosureAsync"/>: what would be sent, before it is sent.</summary>
    public void ShowDisclosure(Disclosure disclosure, Action<bool> decided)
    {
        DisclosureVm? page = null;
        page = new DisclosureVm(disclosure, send =>
        {
            page!.IsReadOnly = true;
            page.Actions.Clear();
            decided(send);
        });
        Show(page);
    }

    /// <summary>↔ <see cref="IVendorInteraction.Receipt"/>: what left the machine, as a card that opens the receipt.</summary>
    public void OnReceipt(TransferReceipt receipt)
    {
        // Only the first receipt while the disclosure page is open fills in its sent line.
        if (_pages[3] is DisclosureVm { HasSentText: false } disclosure)
        {
            disclosure.SentText = "Sent to " + receipt.BackendDisplayName + " (model " + receipt.Model + ") at "
                                  + receipt.TimeUtc.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture) + ".";
        }

        // Every receipt also becomes a card on the current step that opens the full receipt.
        Steps[_current].Cards.Add(new TimelineCardVm(ReceiptVm.PurposeText(receipt.Purpose),
            receipt.BackendDisplayName + " · " + receipt.Model,
            command: new RelayCommand(() => Dialogs.Show(new ReceiptVm(receipt)))));
    }

    /// <summary>↔ <see cref="IVendorInteraction.ReviewPlanAsync"/>: the plan to approve, reject or revise.</summary>
    public void ShowPlan(PlanView plan, Action<PlanDecision> decided)
    {
        PlanVm? page = null;
        page = new PlanVm(plan, _demoVendorCode,
            decision =>
            {
                page!.Freeze();
                EndRevise();
                if (decision.Kind == PlanDecisionKind.Approve)
                {
                    _planApproved = true;
                    // On approval the new text of every file without a secret is kept under a
                    // backslash path, ignoring case. It is used for "What changed" during
                    // rollback.
                    foreach (var file in plan.Files.Where(f => f.NewText is not null && !f.ContainsSecret))
                    {
                        _integrationText[file.RelativePath.Replace('/', '\\')] = file.NewText!;
                    }
                }
                decided(decision);
            },
            () =>
            {
                // "Ask for changes" does not decide yet; the next Send delivers the remark and
                // decides.
                _revise = remark =>
                {
                    page!.Freeze();
                    decided(PlanDecision.RequestChanges(remark));
                };
                Raise(nameof(PromptHint));
                StatusText = "Type what should change in the plan in the prompt bar, then press Enter.";
                RelayCommand.Refresh();
            })
        {
            ChoiceLines = _chosen.ToList(),
        };
        Show(page);
    }

    /// <summary>↔ <see cref="IVendorInteraction.ReportProgress"/>: the rows of the apply page, the build, the wait.</summary>
    public void OnProgressDetail(ProgressDetail detail)
    {
        // Every detail can switch Stop on or off.
        _canStopNow = detail.CanStopNow;
        RelayCommand.Refresh();
        switch (detail.Phase)
        {
            // A backup preflight on an apply page without a backup row replaces that page with one
            // that has the row, keeping the commit choice.
            case ProgressPhase.BackupPreflight or ProgressPhase.BackupCopying or ProgressPhase.BackupVerifying
                or ProgressPhase.BackupVerified or ProgressPhase.Applying or ProgressPhase.Applied:
                if (_pages[5] is ApplyVm { Backup: null } noBackup && detail.Phase is ProgressPhase.BackupPreflight)
                {
                    // A backup the answers did not show is being made after all: show its row.
                    Show(new ApplyVm(true, noBackup.WithCommit, _backupRoot));
                }
                (_pages[5] as ApplyVm)?.Take(detail);
                break;
            case ProgressPhase.Building or ProgressPhase.Testing:
                (_pages[6] as BuildVm)?.TakeProgress(detail);
                break;
            // The AI wait time is updated only while the waiting page is shown.
            case ProgressPhase.AiRequest when Work is WaitingVm waiting:
                waiting.Elapsed = ProgressRowVm.FormatElapsed(detail.Elapsed);
                break;
        }
    }

    /// <summary>↔ <see cref="IVendorInteraction.OnBuildFailedAsync"/>: the decisions after a failed or stopped build.</summary>
    public void ShowBuildFailed(BuildResult result, Action<BuildFailureChoice> decided)
    {
        // A build page is created when none exists, so the decisions always have a page.
        if (_pages[6] is not BuildVm build)
        {
            Show(build = new BuildVm());
        }

        // Each decision clears all buttons before reporting, so only one choice reaches the
        // engine.
        ActionVm Decision(string text, BuildFailureChoice choice, ActionKind kind = ActionKind.Normal) =>
            new(text, new RelayCommand(() =>
            {
                build.Actions.Clear();
                decided(choice);
            }), kind);

        var decisions = new List<ActionVm>();
        // Asking the AI is offered only for a real failure without an environment problem;
        // otherwise Build again is the primary action.
        var canFix = !result.Stopped && result.EnvironmentProblem is null;
        if (canFix)
        {
            decisions.Add(Decision("Ask the AI for a fix", BuildFailureChoice.ProposeFix, ActionKind.Primary));
        }

        decisions.Add(Decision("Build again", BuildFailureChoice.BuildAgain, canFix ? ActionKind.Normal : ActionKind.Primary));
        decisions.Add(Decision("Keep the files", BuildFailureChoice.KeepAsIs));
        decisions.Add(Decision("Roll back", BuildFailureChoice.Rollback, ActionKind.Danger));
        build.SetFailed(result, decisions);
    }

    /// <summary>↔ <see cref="IVendorInteraction.OnBackendErrorAsync"/>: asks in a dialog what to do.</summary>
    public BackendErrorChoice ShowBackendError(BackendErrorInfo error)
    {
        // A missing rollback state or apply result counts as no files changed.
        var filesChanged = _rollbackState?.ApplyResult?.Applied.Count > 0;
        // Closing the dialog, or any result that is not a choice, counts as Cancel.
        return Dialogs.Show(new BackendErrorVm(error, _chosen.Count > 0, _planApproved, filesChanged)) as BackendErrorChoice
               ?? BackendErrorChoice.Cancel;
    }

    /// <summary>↔ <see cref="IVendorInteraction.ConfirmBuildOutputAsync"/>.</summary>
    public bool ConfirmBuildOutput(BuildOutputDisclosure disclosure) => Dialogs.Show(new BuildOutputVm(disclosure)) is true;

    /// <summary>↔ <see cref="IVendorInteraction.ConfirmDeleteCreatedFilesAsync"/>.</summary>
    public bool ConfirmDeleteCreatedFiles(IReadOnlyList<string> createdFiles) =>
        Dialogs.Show(new ConfirmDeleteVm(createdFiles)) is true;

    /// <summary>↔ <see cref="IRollbackStateObserver.OnRollbackStateChanged"/>: what can be undone now. A plan written
    /// only in part is undone before its apply finished: its page says so.</summary>
    public void OnRollbackState(RollbackState state)
    {
        _rollbackState = state;
        // A rollback before the apply page is done means the plan was written only in part.
        if (state.RolledBack && _pages[5] is ApplyVm { IsDone: false } apply)
        {
            apply.MarkFailed();
            apply.SetInfo("Not every file could be written, so the integration was undone.");
        }
    }

    // ------------------------------------------------------------------ pages and the timeline

    /// <summary>Attaches the page to its step and shows it; the run moves to that step.</summary>
    private void Show(WorkViewModel page)
    {
        // The run moves to the page's step, backwards as well, for example to step 0 for a folder
        // conflict.
        _pages[page.StepIndex] = page;
        _current = page.StepIndex;
        _viewing = page.StepIndex;
        Work = page;
        RefreshSteps();
    }

    /// <summary>Shows the page of a step again, as it was left.</summary>
    private void ViewStep(int index)
    {
        // A step without a page ignores the click.
        if (_pages[index] is not { } page)
        {
            return;
        }

        _viewing = index;
        Work = page;
        RefreshSteps();
    }

    private void RefreshSteps()
    {
        foreach (var step in Steps)
        {
            step.IsDone = step.Index < _current;
            step.IsCurrent = step.Index == _current;
            step.IsViewing = step.Index == _viewing;
            // A step is clickable only when it has a page and is not already shown.
            step.IsClickable = _pages[step.Index] is not null && step.Index != _viewing;
        }
    }

    // ------------------------------------------------------------------ the report

    /// <summary>The report's link to a file: the plan step with that file opened.</summary>
    private ICommand? ShowFile(string path) =>
        _pages[4] is PlanVm ? new RelayCommand(() => OpenFile(path)) : null;

    private void OpenFile(string path)
    {
        if (_pages[4] is PlanVm plan)
        {
            ViewStep(4);
            plan.SelectByPath(path);
        }
    }

    private void SaveReport()
    {
        if (_report is null)
        {
            return;
        }

        // Markdown is the default; the report is written as Markdown whatever extension is chosen.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save the report", FileName = "GARRINO integration report.md",
            Filter = "Markdown (*.md)|*.md|All files (*.*)|*.*",
        };
        if (Dialogs.Pick(dialog) != true)
        {
            return;
        }

        try
        {
            // Only IO and access errors become a status message; other exceptions are not caught
            // here.
            File.WriteAllText(dialog.FileName, _report.Report.ToMarkdown());
            StatusText = "The report was saved to " + dialog.FileName + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = "The report could not be saved: " + ex.Message;
        }
    }

    private void OpenBackupFolder()
    {
        // The same record preference as the report's backup button.
        var folder = (_outcome?.SafetyRecord ?? _outcome?.CommitRecord)?.BackupFolder;
        if (string.IsNullOrEmpty(folder))
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            StatusText = "The backup folder could not be opened: " + ex.Message;
        }
    }

    /// <summary>Roll back…: the confirmation shows what is restored and kept; the choice decides whether
    /// the created files go as well.</summary>
    private async void RollbackFromReport()
    {
        // async void: everything after the dialog is caught below, and the running guard stops a
        // rollback while a run is active.
        if (_outcome is not { } outcome || _running)
        {
            return;
        }

        // The record's source root is preferred; without a record the run's folder is used.
        var folder = (outcome.SafetyRecord ?? outcome.CommitRecord)?.SourceRoot ?? _runFolder;
        var workflow = _services.Workflow;
        // Closing the dialog or choosing None leaves everything as it is.
        if (Dialogs.Show(RollbackDialog(workflow.PreviewRollback(outcome), folder)) is not RollbackChoice choice
            || choice == RollbackChoice.None)
        {
            return;
        }

        IsRunning = true;
        StatusText = "Rolling back…";
        var interaction = new DesktopInteraction(this, Dispatcher.CurrentDispatcher);
        RollbackResult result;
        try
        {
            // The rollback cannot be stopped: it runs without a cancellation token.
            result = await Task.Run(() => workflow.RollbackAsync(outcome, choice == RollbackChoice.DeleteCreated, interaction, CancellationToken.None));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            result = new RollbackResult { Succeeded = false, Errors = [ex.Message] };
        }
        finally
        {
            // Runs even on failure, so the prompt bar and commands are released.
            IsRunning = false;
        }

        StatusText = "";
        // For 2 restored files and 1 deleted: "Rolled back: 2 files restored, 1 created file
        // deleted."
        var note = result.Succeeded
            ? "Rolled back: " + Count(result.Restored.Count, "file", "files") + " restored"
              + (result.Deleted.Count > 0 ? ", " + Count(result.Deleted.Count, "created file", "created files") + " deleted" : "") + "."
            : "The rollback did not finish: " + string.Join(" ", result.Errors);
        // The report is rebuilt; only a successful rollback marks it rolled back, which also
        // removes Roll back from its actions.
        ShowReport(outcome, result.Succeeded, note);
    }

    private static string Count(int count, string one, string many) => count + " " + (count == 1 ? one : many);

    /// <summary>The rollback confirmation for a preview: restored and kept files, then the created ones.</summary>
    private RollbackVm RollbackDialog(RollbackPreview preview, string folder)
    {
        RollbackRowVm Row(RollbackFileState file) => file.Action switch
        {
            RollbackFileAction.Restore => new(file.Path, "restored", "restore", null),
            RollbackFileAction.KeepChangedAfterwards => new(file.Path, "changed after the integration; kept as it is", "kept",
                Difference(file.Path, folder)),
            _ => new(file.Path, file.Note, "created", null),
        };

        // Restored and kept files form the first list, created files the second. Only created
        // files with a secret set the secret flag.
        var restore = preview.Files.Where(f => f.Action != RollbackFileAction.Created).Select(Row).ToList();
        var created = preview.Files.Where(f => f.Action == RollbackFileAction.Created).Select(Row).ToList();
        return new RollbackVm(preview.Description, preview.VerificationText, restore, created,
            preview.Files.Any(f => f.Action == RollbackFileAction.Created && f.ContainsSecret),
            preview.CanRollback ? null : preview.Problem);
    }

    /// <summary>"What changed": the integration's text of the file against what it holds now.</summary>
    private ICommand? Difference(string path, string folder)
    {
        // Normalised to backslashes like the approval keys. Without stored integration text, for
        // example a file holding a secret, no "What changed" link is offered.
        var key = path.Replace('/', '\\');
        if (!_integrationText.TryGetValue(key, out var integrated))
        {
            return null;
        }

        return new RelayCommand(() =>
        {
            string now;
            try
            {
                // The file is read when clicked, not when the dialog opens. An unreadable or
                // missing file is compared as empty.
                now = File.ReadAllText(Path.Combine(folder, key.Replace('\\', Path.DirectorySeparatorChar)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                now = "";
            }

            Dialogs.Show(new DifferenceVm(key, UnifiedDiff.Create(integrated, now, "integration/" + key, "now/" + key)));
        });
    }

    private static void TryCopy(string text)
    {
        try
        {
            // Clipboard access can fail with COMException when another program holds it.
            Clipboard.SetText(text);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // A busy clipboard: the text is still on the page.
        }
    }

    // ------------------------------------------------------------------ DemoStates (development only)

    public void DemoSetFolder(string folder) => Folder = folder;

    public void DemoBegin(string requestText) => Begin(requestText);

    public void DemoFinish(WorkflowOutcome outcome) => Finish(outcome);

    public void DemoOpenFile(string relativePath) => OpenFile(relativePath);

    public DialogVm DemoRollbackDialog(RollbackPreview preview, string folder) => RollbackDialog(preview, folder);

    public Task DemoStartRealRunAsync(string requestText) => StartAsync(requestText);
}
