using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using RenleVel.Core.Ai;
using RenleVel.Core.Building;
using RenleVel.Core.Inspection;
using RenleVel.Core.Garrino;
using RenleVel.Core.Garrino.Kit;
using RenleVel.Core.Logging;
using RenleVel.Core.Planning;
using RenleVel.Core.Requests;
using RenleVel.Core.Safety;
using RenleVel.Core.Security;
using RenleVel.Core.Settings;

namespace RenleVel.Core.Workflow;

/// <summary>
/// The whole assistant for one customer request: turns the request into an approved, applied and verified change,
/// or a report telling the user what happened. The platform only hosts it with its interaction and services.
/// </summary>
internal sealed partial class WorkflowRun
{
    /// <summary>How often a failing AI backend asks the user what to do before the run stops.</summary>
    private const int MaxBackendErrorDialogs = 10;

    /// <summary>At most this many repair rounds follow a failed build.</summary>
    private const int MaxFixRounds = 2;

    /// <summary>How much of the failing build output a repair round shows to the AI; the report keeps the full, redacted output.</summary>
    private const int BuildOutputCharsForAi = 12_000;

    /// <summary>How often one question is asked before the run stops.</summary>
    private const int MaxAskAttempts = 3;

    /// <summary>How many characters of Sentinel GARRINO reference material go into a prompt.</summary>
    private const int ReferenceBudget = 40_000;

    /// <summary>How many characters of a sample chosen through a question option go into a prompt.</summary>
    private const int OptionReferenceChars = 8_000;

    /// <summary>Corrections the AI may make to an invalid plan.</summary>
    private const int MaxRepairRounds = 2;

    /// <summary>
    /// Raised before a round starts and lowered again when the user refuses the send. The fix view
    /// also shows it as the repair attempt.
    /// </summary>
    private int _fixRoundsDone; // completed repair loops; the status bar counts them

    /// <summary>Set when the user refused the repair transfer, so that round is not counted.</summary>
    private bool _fixSendDeclined;

    /// <summary>
    /// Backends whose disclosure the user accepted in this run. Switching to any other backend
    /// shows a disclosure first.
    /// </summary>
    private readonly HashSet<string> _confirmedBackends = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private readonly WorkflowServices _services;
    private readonly IVendorInteraction _ui;
    private readonly string _requestText;
    private readonly RunPreferences _prefs;
    /// <summary>
    /// Not readonly: BuildStopped replaces it with CancellationToken.None, so the steps after a
    /// stopped build cannot be cut short.
    /// </summary>
    private CancellationToken _ct;

    private SessionContext _session;              // created in ExecuteAsync; everything while the run works reads it
    private ActiveBackend? _active;               // backend chosen at the disclosure; replaced after a backend error
    private PromptBuilder _prompts;               // created together with _session
    private ParsedRequest _parsed;
    private GarrinoInstallation _garrino;
    private ProjectInspection _inspection;
    private QuestionPlanner _planner;
    private KitResult _kit;
    private PromptResult _planPrompt;
    private SafetyRecord _safety;                 // backup record, when the backup was made
    private SafetyRecord _commitRecord;           // commit record, when the commit was made (separate path keeps it usable for rollback)
    /// <summary>
    /// Grows by merging the kit and the approved plan, each applied repair, and the manifest entry.
    /// Every rollback works on this union.
    /// </summary>
    private ApplyResult _applied;                 // union of all applied files (kit + approved AI plan)
    private AiPlan _firstPlan;
    private BuildResult _lastBuild;
    private IntegrationReport _report;
    private bool _rolledBack;

    /// <summary>Revisions of one proposed plan the user may request with Provide changes before the run stops.
    /// The repair transfers after a failed build have their own two rounds.</summary>
    private const int MaxChangeRounds = 3;

    /// <summary>Content hashes of the most recently displayed plan, to mark what the last change request modified.</summary>
    private Dictionary<string, string> _lastShownPlan;

    private PlanKind _lastShownKind;

    /// <summary>Display name of a backend id. Unknown ids are copied as they are.</summary>
    private string DisplayNameOf(string backendId) =>
        _services.Registry.Backends.FirstOrDefault(b => string.Equals(b.Id, backendId, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? backendId;

    /// <summary>
    /// The local date, which the model policy is evaluated against.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(_services.Clock.GetLocalNow().DateTime);

    /// <summary>Desktop Reasoning override wins for the run; otherwise the persisted value; otherwise backend default.</summary>
    private string EffortOf(string backendId)
    {
        // A run-level effort overrides everything. For other backends the settings key replaces
        // dashes, so "my-backend" is read as "my_backend".
        if (!string.IsNullOrWhiteSpace(_prefs?.Effort))
            return AppSettings.NormalizeEffort(_prefs.Effort);
        return backendId.ToLowerInvariant() switch
        {
            "synapse" => _services.Settings.SynapseEffort,
            "opencode-go" => _services.Settings.OpenCodeGoEffort,
            _ => AppSettings.NormalizeEffort(_services.Settings.Get(backendId.Replace('-', '_').ToLowerInvariant(), "effort", ""))
        };
    }

    /// <summary>Data policy of a backend, from its registered descriptor (the single source).</summary>
    private string DataPolicyOf(string backendId) =>
        _services.Registry.Backends.FirstOrDefault(b => string.Equals(b.Id, backendId, StringComparison.OrdinalIgnoreCase))?.DataPolicy
        ?? BackendCatalog.DataPolicyOf(backendId);

    // -------------------------------------------------------------- the transfer

    /// <summary>Backend, model, data policy and token estimate for the transparency window.</summary>
    private async Task<ActiveBackend> DiscloseAsync()
    {
        Progress(WorkflowState.Disclosure, "Please confirm what is sent to the AI.");

        // The selected backend is used unless the preferences name another registered one.
        string backendId = _services.Selection.ActiveBackendId();
        if (!string.IsNullOrWhiteSpace(_prefs?.BackendId))
        {
            string asked = _prefs.BackendId.Trim();
            var requested = _services.Registry.Backends.FirstOrDefault(b =>
                string.Equals(b.Id, asked, StringComparison.OrdinalIgnoreCase));
            if (requested is null)
            {
                Say($"The AI backend '{asked}' is not available. Choose another backend; nothing was sent.");
                throw End(WorkflowState.Failed);
            }

            backendId = requested!.Id;
        }

        string display = DisplayNameOf(backendId);

        // A model from the preferences wins. If none is given, the one selected for the backend is
        // used; an empty result fails the run below.
        string model = (!string.IsNullOrWhiteSpace(_prefs?.Model)
            ? _prefs.Model
            : _services.Selection.SelectedModel(backendId)).Trim();
        if (model.Length == 0)
        {
            Say($"No model is selected for {display}. Choose a model in Settings; nothing was sent.");
            throw End(WorkflowState.Failed);
        }

        (bool allowed, string why) = _services.Policy.Evaluate(backendId, model, Today);
        if (!allowed)
        {
            Say($"The model {model} of {display} can't be used: {why} Nothing was sent.");
            throw End(WorkflowState.Failed);
        }

        IAiProvider provider;
        try
        {
            // The provider is created before the disclosure, so a backend that cannot be built
            // fails the run with nothing sent.
            provider = _services.Registry.Create(backendId);
        }
        catch (AiProviderException ex)
        {
            Say(Redactor.Redact(ex.Message) + " Nothing was sent.");
            throw End(WorkflowState.Failed);
        }

        // The shared vendor files first: the transparency window names only files the assistant can really send.
        LoadSharedFiles();
        // The references and the kit must exist before the prompt is built.
        CollectReferences();
        // PrepareKit also registers the vendor code with the redactor and the scrubber, so no
        // prompt text can carry it.
        PrepareKit();

        // Build the prompt once; disclosure and request use exactly the same items.
        _planPrompt = _prompts.BuildPlan(MakeInput(_sharedFiles));
        if (!_planPrompt.Ok)
        {
            Say(_planPrompt.Problem);
            throw End(WorkflowState.Failed);
        }

        var disclosure = MakeDisclosure(backendId, display, model);

        bool confirmed = await _ui.ConfirmDisclosureAsync(disclosure, _ct).ConfigureAwait(false);
        LogDisclosure(disclosure, confirmed);
        if (!confirmed)
        {
            Say($"Understood. Nothing was sent to {display} and nothing was changed.");
            throw End(WorkflowState.Cancelled);
        }

        // Recorded so a later switch back to this backend needs no second disclosure.
        _confirmedBackends.Add(backendId);

        Log("backend", new
        {
            action = "selected",
            backend = backendId,
            model,
            effort = EffortOf(backendId)
        });

        return new ActiveBackend(backendId, display, model, provider);
    }

    /// <summary>The address of a backend, from the catalogue and the settings.</summary>
    private string AddressOf(string backendId)
        => BackendCatalog.AddressOf(backendId, _services.Settings);

    private Disclosure MakeDisclosure(string backendId, string display, string model)
    {
        // The disclosure lists exactly the prompt's items, which are the ones the request sends.
        var files = _planPrompt.Items.Select(DescribeItem).ToList();

        string code = string.IsNullOrEmpty(Choices.VendorCodeSource)
            ? "the vendor code file"
            : Path.GetFileName(Choices.VendorCodeSource);

        // Tokens are estimated at four characters each, rounded half away from zero: 10,002
        // characters give 2,501 tokens (2,500.5 rounded up).
        return new Disclosure
        {
            BackendId = backendId,
            BackendDisplayName = display,
            Model = model,
            Files = files,
            GarrinoMaterial = _planPrompt.Citations.ToList(),
            BackendAddress = AddressOf(backendId),
            DataPolicy = DataPolicyOf(backendId),
            EstimatedTokens = (int)Math.Round(_planPrompt.TotalChars / 4.0, MidpointRounding.AwayFromZero),
            StaysLocal =
            [
                "The vendor code file (" + code + "): it is read on this computer and written into your project, and it is never sent.",
                "Your other source files: only the files listed here are sent.",
                "Credentials: the token or API key is only used to connect to the backend; it is not part of the message.",
            ],
            EffectSentence = EffectText,
        };
    }

    /// <summary>One item the assistant states about itself: what it is and why it was included.</summary>
    private DisclosedFile DescribeItem(PromptItem item)
    {
        string text = item.Text;
        // Line ends are folded before counting. Empty text has 0 lines and "a\n" has 2.
        int lines = text.Length == 0 ? 0 : text.Replace("\r\n", "\n").Split('\n').Length;

        string reason = item.Kind switch
        {
            DisclosedFileKind.VendorSource => ReasonForSourceFile(item.Name),
            DisclosedFileKind.GarrinoSampleExcerpt =>
                "Sentinel GARRINO sample: shows how the Licensing API is called (login, status check, logout).",
            DisclosedFileKind.GarrinoApiPage =>
                "Sentinel GARRINO API reference: describes the functions the integration calls and their status codes.",
            DisclosedFileKind.ProjectSummary =>
                "What the assistant found by reading your project (language, build system, entry point) and the notes of the integration kit. No source code.",
            _ => EffectText,
        };

        // The size is the UTF-8 byte count of the text actually sent, not the size of the file on
        // disk.
        return new DisclosedFile(item.Name, Encoding.UTF8.GetByteCount(text))
        {
            Kind = item.Kind,
            Reason = reason,
            Lines = lines,
            PreviewText = text,
        };
    }

    /// <summary>The role of a source file the user cannot know from the name alone.</summary>
    private string ReasonForSourceFile(string path)
    {
        // Every comparison below uses forward slashes and ignores case.
        var normalized = path.Replace('\\', '/');

        // The checks run in order and the first match wins, so a build file that is also an entry
        // point is described as a project file.
        if (_inspection.ProjectFiles.Any(other => string.Equals(other.Replace('\\', '/'), normalized, StringComparison.OrdinalIgnoreCase))
            || (_inspection.BuildFile is { } build && string.Equals(build.Replace('\\', '/'), normalized, StringComparison.OrdinalIgnoreCase))
            || AiPlanParser.IsProjectFile(normalized))
            return "Project file: the AI sees the target framework; the integration kit adds the reference itself.";
        if (Choices.ReusedGarrinoFiles.Any(other => string.Equals(other.Replace('\\', '/'), normalized, StringComparison.OrdinalIgnoreCase)))
            return "Sentinel GARRINO code of yours that you chose to extend.";
        if (FindsLocation(_inspection.EntryPoints.Where(e => !CodeLocationKinds.IsSecondaryEntry(e.Kind))))
            return _parsed.Tasks.HasFlag(IntegrationTask.LicenseCheck)
                ? "Entry point: the license check goes here."
                : "Entry point: the login to the protection key goes here.";
        if (FindsLocation(_inspection.SettingsLocations))
            return "Settings code: the data is saved and loaded here, so the protection with the key goes here.";
        if (FindsLocation(_inspection.UnmanagedGarrinoUsage) || FindsLocation(_inspection.ExistingGarrinoUsage))
            return "Existing Sentinel GARRINO code: the AI must not break it.";
        if (_inspection.EarlierIntegration?.CodeFiles.Any(other => string.Equals(other.Replace('\\', '/'), normalized, StringComparison.OrdinalIgnoreCase)) == true)
            return "Code of an earlier integration by this assistant: the AI must keep it working.";
        if (_inspection.Tests.Files.Any(other => string.Equals(other.Replace('\\', '/'), normalized, StringComparison.OrdinalIgnoreCase)))
            return "Existing test: new tests are added in the same setup.";
        if (Choices.ExtraFiles.Any(other => string.Equals(other.Replace('\\', '/'), normalized, StringComparison.OrdinalIgnoreCase)))
            return "A file you chose: the integration is placed here.";
        return "Source file that is relevant to the request.";

        bool FindsLocation(IEnumerable<CodeLocation> places) => places.Any(p => string.Equals(p.RelativePath.Replace('\\', '/'), normalized, StringComparison.OrdinalIgnoreCase));
    }

    private void LogDisclosure(Disclosure disclosure, bool confirmed)
    {
        Log("disclosure", new
        {
            backend = disclosure.BackendId,
            model = disclosure.Model,
            address = disclosure.BackendAddress,
            estimatedTokens = disclosure.EstimatedTokens,
            files = disclosure.Files.Select(f => new { f.RelativePath, f.Bytes, kind = f.Kind.ToString(), f.Lines, f.Reason }).ToList(),
            garrinoMaterial = disclosure.GarrinoMaterial,
            effectOfAnswers = disclosure.EffectSentence,
            confirmed
        });
    }

    /// <summary>The files this run sends: the entry point, the other files the request concerns (each once), every
    /// file the user picked, and every file of an earlier assistant integration. The Sentinel GARRINO sources and header
    /// files are sent separately as GARRINO material, so they are skipped here.</summary>
    private void LoadSharedFiles()
    {
        // Cleared first because a repair round calls this again.
        _sharedFiles.Clear();

        // Every file the earlier assistant integration spans: all of its targets cooperate through them, so the model must see it whole.
        IEnumerable<string> integrationFiles = _inspection.EarlierIntegration?.CodeFiles
            ?? Array.Empty<string>();
        // Everything the assistant drops (Sentinel folder) and the project file are managed by the kit itself.
        foreach (string relative in ((IEnumerable<string>)
            [.._inspection.RelevantFiles(_parsed.Tasks), ..Choices.ExtraFiles,
             ..integrationFiles.Where(f => !ProjectInspector.IsInGarrinoFolder(f) && !AiPlanParser.IsProjectFile(f)),
             .._inspection.Tests.Files]).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Relative paths may use either separator; both are mapped to the platform one before
            // combining.
            string full = Path.GetFullPath(Path.Combine(SourceFolder, relative.Replace('/', Path.DirectorySeparatorChar)));
            try
            {
                if (!File.Exists(full))
                    continue;
                var info = new FileInfo(full);
                // 5 * 1024 * 1024 = 5,242,880 bytes. A larger file is named to the user and left
                // out.
                if (info.Length > 5 * 1024 * 1024)
                {
                    Say($"The file {relative} is larger than 5 MB, so it is not shared with the AI.");
                    continue;
                }

                // Null means content that cannot be decoded as text.
                string text = DecodedText.TryDecode(File.ReadAllBytes(full))?.Text;
                if (text is null)
                {
                    Say($"The file {relative} is not a text file I can read, so it is not shared with the AI.");
                    continue;
                }

                _sharedFiles.Add(new PromptFile(relative, text));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Say($"The file {relative} could not be read ({ex.Message.Trim()}), so it is not shared with the AI.");
            }
        }

        // With no readable file the run stops, both before the first transfer and in a repair
        // round.
        if (_sharedFiles.Count == 0)
        {
            Say("I found no source file that I can share with the AI, so I can't plan the change. Nothing was sent and nothing was changed.");
            throw End(WorkflowState.Failed);
        }
    }

    private List<GarrinoReference> _references = new();

    private void CollectReferences()
    {
        // The collected material is capped at ReferenceBudget characters.
        _references = new List<GarrinoReference>(GarrinoReferenceMaterial.Collect(
            _garrino, _inspection.Language!.Value, _parsed.GarrinoFunctions, ReferenceBudget));

        // What the user chose from a list reaches the model even if its chapter did not fit the budget.
        foreach (var answered in _planner.Answered.Where(a => a.Question.Topic is "FeatureId" or "FailureBehaviour" or "LogoutTiming"))
        {
            // The citation of the chosen option. Answers without one, and citations already
            // collected, are skipped.
            string citation = answered.Question.Options.FirstOrDefault(o => o.Id == answered.Answer.OptionId)?.Citation;
            if (string.IsNullOrWhiteSpace(citation) || _references.Any(r => string.Equals(r.Citation, citation, StringComparison.OrdinalIgnoreCase)))
                continue;
            try
            {
                // The citation is resolved under the installation root. A path outside it or a
                // missing file is skipped without a message.
                string path = Path.GetFullPath(Path.Combine(_garrino.Root, citation.Replace('\\', Path.DirectorySeparatorChar)));
                if (!PathSafety.IsInside(_garrino.Root, path) || !File.Exists(path))
                    continue;
                // Scrubbed like every other text, then line ends are folded to LF before the
                // length is measured.
                string text = _session.Scrubber.Scrub(File.ReadAllText(path)).Text.Replace("\r\n", "\n");
                if (text.Length > OptionReferenceChars)
                {
                    // Cut at the last line break at or before OptionReferenceChars. For example,
                    // 9,000 characters with a break at 7,950 keep 7,950 characters plus the
                    // marker. With no break (or only one at index 0) the cut is at 8,000.
                    int cut = text.LastIndexOf('\n', OptionReferenceChars);
                    text = text[..(cut > 0 ? cut : OptionReferenceChars)] + "\n... (shortened)";
                }
                _references.Add(new GarrinoReference(citation, "sample", text));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
    }

    /// <summary>Sends one request to the AI and logs both sides word for word. A recoverable backend error goes through
    /// <see cref="HandleBackendErrorAsync"/> to the user; the retry and any backend changes happen here.
    /// Logging and the transfer receipt wrap the raw send here, so repaired replies are covered too.</summary>
    private async Task<AiReply> CallAiAsync(string system, IReadOnlyList<AiMessage> messages, CallInfo info)
    {
        // Counts failures across the whole call, including attempts after a model change or a
        // backend switch. Going past MaxBackendErrorDialogs stops the run.
        int retries = 0;
        for (;;)
        {
            _ct.ThrowIfCancellationRequested();
            var backend = _active!;
            // A new request is built on each attempt, so the retry uses a model or backend chosen
            // in the error dialog.
            var request = new AiRequest(backend.Model, system, messages.ToList(), PromptBuilder.MaxOutputTokens, EffortOf(backend.Id));
            Log("ai_request", new
            {
                backend = backend.Id,
                model = backend.Model,
                purpose = info.Purpose,
                files = info.Files,
                characters = new { system = system.Length, user = messages.Sum(m => m.Text.Length), total = system.Length + messages.Sum(m => m.Text.Length) },
                messages = messages.Count,
                effort = request.Effort,
                maxTokens = request.MaxOutputTokens
            });
            try
            {
                AiReply reply;
                // The ticker reports the wait and is stopped before the reply is logged or
                // counted.
                using (StartTicker(t => new ProgressDetail(
                    ProgressPhase.AiRequest, 0, 0,
                    $"Waiting for {backend.DisplayName} (model {backend.Model})",
                    t, ProgressDetail.CanStop(ProgressPhase.AiRequest))))
                {
                    reply = await backend.Provider.SendAsync(request, _ct).ConfigureAwait(false);
                }
                // Counted only after a reply arrives, so failed sends do not appear in the usage
                // list.
                CountRequest(backend);
                Log("ai_reply", new
                {
                    backend = backend.Id,
                    model = reply.Model,
                    stopReason = reply.StopReason,
                    inputTokens = reply.Usage?.InputTokens,
                    outputTokens = reply.Usage?.OutputTokens,
                    requestId = reply.RequestId,
                    text = reply.Text
                });
                GiveReceipt(backend, info, reply);
                return reply;
            }
            catch (AiProviderException error)
            {
                Log("ai_error", new
                {
                    backend = backend.Id,
                    model = backend.Model,
                    kind = error.Kind.ToString(),
                    message = error.Message,
                    httpStatus = error.HttpStatus,
                    requestId = error.RequestId,
                    isLimit = error.IsLimit
                });
                // A cancelled send becomes an ordinary cancellation and does not open the error
                // dialog.
                if (error.Kind == AiErrorKind.Cancelled)
                    throw new OperationCanceledException(_ct);

                if (++retries > MaxBackendErrorDialogs)
                {
                    Say("The AI backend keeps failing, so I stop here.");
                    throw End(WorkflowState.Failed);
                }

                await HandleBackendErrorAsync(error).ConfigureAwait(false);
            }
        }
    }

    /// <summary>The receipt a send gives the user, also written to the log.</summary>
    private void GiveReceipt(ActiveBackend backend, CallInfo info, AiReply reply)
    {
        // The effect text is computed at send time, so the receipt matches the answers as they
        // stand then.
        var receipt = new TransferReceipt(backend.Id, backend.DisplayName, backend.Model, AddressOf(backend.Id),
            _services.Clock.GetUtcNow(), info.Kind, info.Items.ToList(), EffectText, reply.RequestId);
        Log("receipt", new
        {
            backend = receipt.BackendId,
            model = receipt.Model,
            address = receipt.Address,
            timeUtc = receipt.TimeUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            purpose = receipt.Purpose.ToString(),
            itemsSent = receipt.ItemsSent,
            answersEffect = receipt.AnswersEffect,
            requestId = receipt.RequestId
        });
        try { _ui.Receipt(receipt); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The send already happened; a display failure must not fail the run.
            Log("receipt", new { error = "The user interface failed to take the receipt: " + ex.GetType().Name });
        }
    }

    /// <summary>Counts one send by the active backend and model; the run report lists the backends used with their counts.</summary>
    private void CountRequest(ActiveBackend backend)
    {
        // One entry per backend and model. Backend ids compare without case; model ids compare
        // exactly.
        var count = _usage.FirstOrDefault(u =>
            string.Equals(u.BackendId, backend.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(u.Model, backend.Model, StringComparison.Ordinal));
        if (count is null)
        {
            count = new UsageCount { BackendId = backend.Id, DisplayName = backend.DisplayName, Model = backend.Model };
            _usage.Add(count);
        }

        count.Requests++;
    }

    /// <summary>All backends for the error dialog; usability is decided without a service call (model policy, credential and settings only).</summary>
    private IReadOnlyList<BackendAlternative> Alternatives(string activeId)
    {
        // No service call is made here. A backend is usable when it has a model, passes the
        // policy, has a credential and, for synapse, a base URL.
        var result = new List<BackendAlternative>();
        foreach (var backend in _services.Selection.Alternatives(activeId))
        {
            string model = _services.Selection.SelectedModel(backend.Id).Trim();
            bool usable;
            string reason = null;
            if (model.Length == 0)
            {
                usable = false;
                reason = $"No model is selected for {backend.DisplayName} in Settings.";
            }
            else
            {
                var (allowed, why) = _services.Policy.Evaluate(backend.Id, model, Today);
                usable = allowed;
                if (!allowed)
                    reason = why;
            }

            if (usable)
            {
                string secret = null;
                try
                {
                    // A credential store that throws is treated the same as having no credential.
                    secret = _services.Credentials.GetSecret(backend.Id);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Treated as no credential.
                }

                if (string.IsNullOrWhiteSpace(secret))
                {
                    usable = false;
                    reason = $"No credential is saved for {backend.DisplayName} in Settings.";
                }
                else if (backend.Id == "synapse" && string.IsNullOrWhiteSpace(_services.Settings.SynapseBaseUrl))
                {
                    usable = false;
                    reason = "The Synapse base URL is not set in Settings.";
                }
            }

            result.Add(new BackendAlternative(backend.Id, backend.DisplayName, model, usable, reason));
        }

        return result;
    }

    /// <summary>Asks the user what to do about a backend error: retry, another model or another backend. A choice that
    /// cannot be used asks again; too many dialogs stop the run.</summary>
    private async Task HandleBackendErrorAsync(AiProviderException error)
    {
        // Each choice that cannot be used costs one dialog. After MaxBackendErrorDialogs dialogs
        // the run fails.
        for (int dialog = 0; dialog < MaxBackendErrorDialogs; dialog++)
        {
            // Other models are offered only for rate limits and unavailable models; the list comes
            // from a call that may fail quietly.
            bool canChangeModel = error.Kind is AiErrorKind.RateLimit or AiErrorKind.ModelUnavailable;
            IReadOnlyList<string> otherModels = canChangeModel
                ? await OtherModelsAsync().ConfigureAwait(false)
                : Array.Empty<string>();
            var info = new BackendErrorInfo(_active!.Id, _active.DisplayName, error.Kind,
                Redactor.Redact(error.Message), error.IsLimit, Alternatives(_active.Id))
            {
                Model = _active.Model,
                CanChangeModel = canChangeModel,
                OtherModels = otherModels
            };

            BackendErrorChoice choice = await _ui.OnBackendErrorAsync(info, _ct).ConfigureAwait(false);
            // A null choice falls through to the default arm and cancels the run.
            switch (choice?.Kind)
            {
                case BackendErrorChoiceKind.Retry:
                    Log("backend", new { action = "retry", backend = _active.Id, model = _active.Model });
                    return;
                case BackendErrorChoiceKind.ChangeModel:
                    if (TryChangeModel(choice.Model))
                        return;
                    continue;
                case BackendErrorChoiceKind.Switch:
                    if (await TrySwitchAsync(choice.BackendId).ConfigureAwait(false))
                        return;
                    continue;
                default:
                    Log("backend", new { action = "cancel", backend = _active!.Id });
                    Say("Understood. I stopped here."
                        + (_applied?.Applied.Count > 0 ? " Files were already changed; you can still roll back." : " Nothing was changed."));
                    throw End(WorkflowState.Cancelled);
            }
        }

        Say("I asked too often what to do about the AI backend error, so I stop here.");
        throw End(WorkflowState.Failed);
    }

    /// <summary>Catalog models other than the one that just failed; best effort, an empty list when the service cannot be reached.</summary>
    private async Task<IReadOnlyList<string>> OtherModelsAsync()
    {
        try
        {
            var info = await _services.Selection.DescribeWithServiceModelsAsync(_active!.Id, _ct, true).ConfigureAwait(false);
            return info.AllowedModels.Select(m => m.Id)
                .Where(id => !string.Equals(id, _active.Model, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        catch (Exception ex) when (ex is AiProviderException or InvalidOperationException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Applies the user's model change to the running backend only; Settings keeps the saved model.</summary>
    private bool TryChangeModel(string model)
    {
        // The id is trimmed. These all ask again: an empty or invalid id, the model that just
        // failed, a policy refusal, and for opencode-go a model with an unknown API format.
        string id = model?.Trim() ?? string.Empty;
        if (id.Length == 0 || !ProviderCore.IsValidModelId(id))
        {
            Say("Enter a model ID made of letters, digits, dots, dashes and underscores.");
            return false;
        }
        if (string.Equals(id, _active!.Model, StringComparison.Ordinal))
        {
            Say($"That is the model that just failed ({id}). Choose another one, or retry.");
            return false;
        }
        var (allowed, why) = _services.Policy.Evaluate(_active.Id, id, Today);
        if (!allowed)
        {
            Say($"{id} can't be used: {why}");
            return false;
        }
        if (_active.Id == "opencode-go" && OpenCodeGoProvider.FormatForModelId(id) == null)
        {
            Say($"{id} can't be used: API format unknown for this model.");
            return false;
        }
        Log("backend", new { action = "change model", backend = _active.Id, from = _active.Model, to = id });
        // Only this run's backend record changes. The provider instance stays the same.
        _active = _active with { Model = id };
        Say($"I will use model {id} of {_active.DisplayName} for the rest of this request. The model saved in Settings is unchanged.");
        return true;
    }

    /// <summary>Switches to another backend; a backend the user has not confirmed yet gets its own disclosure first.</summary>
    private async Task<bool> TrySwitchAsync(string backendId)
    {
        var target = _services.Registry.Backends.FirstOrDefault(b =>
            string.Equals(b.Id, backendId?.Trim(), StringComparison.OrdinalIgnoreCase));
        // An unknown id, or the backend already in use, is refused without a dialog.
        if (target is null || string.Equals(target.Id, _active!.Id, StringComparison.OrdinalIgnoreCase))
        {
            Say("That is not another AI backend I can switch to.");
            return false;
        }

        // The alternative supplies the model used after the switch: the one selected in Settings,
        // not a model from the preferences.
        BackendAlternative alternative = Alternatives(_active.Id)
            .FirstOrDefault(a => string.Equals(a.Id, target.Id, StringComparison.OrdinalIgnoreCase));
        if (alternative is not { Usable: true })
        {
            Say($"{target.DisplayName} can't be used now: {alternative?.Reason ?? "it is not available."}");
            return false;
        }

        IAiProvider provider;
        try
        {
            provider = _services.Registry.Create(target.Id);
        }
        catch (AiProviderException error)
        {
            Say(Redactor.Redact(error.Message));
            return false;
        }

        // A backend not yet confirmed in this run gets a full disclosure with its own model before
        // anything is sent to it.
        if (!_confirmedBackends.Contains(target.Id))
        {
            Disclosure disclosure = MakeDisclosure(target.Id, target.DisplayName, alternative.Model);
            bool confirmed = await _ui.ConfirmDisclosureAsync(disclosure, _ct).ConfigureAwait(false);
            LogDisclosure(disclosure, confirmed);
            if (!confirmed)
            {
                Say($"Understood. Nothing was sent to {target.DisplayName}.");
                return false;
            }

            _confirmedBackends.Add(target.Id);
        }

        Log("backend", new { action = "switch", from = _active.Id, to = target.Id, model = alternative.Model });
        _active = new ActiveBackend(target.Id, target.DisplayName, alternative.Model, provider);
        Say($"I will use {target.DisplayName} (model {alternative.Model}) from now on.");
        return true;
    }

    /// <summary>The record to undo with; after a backup and a commit the backup record describes every file.</summary>
    private SafetyRecord PrimaryRecord => _safety ?? _commitRecord;

    /// <summary>Creates the chosen safety copy before the first application: a backup, a snapshot commit or both.
    /// A step that cannot be made or checked stops the run before anything is changed.</summary>
    private async Task RunSafetyStepAsync()
    {
        Progress(WorkflowState.SafetyStep, "Protecting your source code before anything is changed.");

        SafetyPlan safety = Choices.Safety;
        // With neither step chosen the run stops, so no file is ever changed without a safety
        // copy.
        if (!safety.Backup && !safety.Commit)
        {
            Say("No safety step was chosen, so I do not change anything.");
            throw End(WorkflowState.Failed);
        }

        if (safety.Backup)
        {
            _ct.ThrowIfCancellationRequested();
            var watch = Stopwatch.StartNew();
            // The task itself gets CancellationToken.None while the backup gets _ct, so a stop
            // comes back as backup.Cancelled instead of an exception from Task.Run.
            BackupResult backup = await Task.Run(() => BackupService.Create(
                SourceFolder, safety.BackupRoot, p => ReportProgress(new ProgressDetail(
                    p.Stage switch
                    {
                        BackupStage.Preflight => ProgressPhase.BackupPreflight,
                        BackupStage.Copying => ProgressPhase.BackupCopying,
                        BackupStage.Verifying => ProgressPhase.BackupVerifying,
                        _ => ProgressPhase.BackupVerified,
                    },
                    p.Current, p.Total, p.Text, watch.Elapsed, ProgressDetail.CanStop(p.Stage switch
                    {
                        BackupStage.Preflight => ProgressPhase.BackupPreflight,
                        BackupStage.Copying => ProgressPhase.BackupCopying,
                        BackupStage.Verifying => ProgressPhase.BackupVerifying,
                        _ => ProgressPhase.BackupVerified,
                    })) { Preflight = p.Preflight }), _ct, _services.FreeSpaceOf), CancellationToken.None).ConfigureAwait(false);

            Log("safety_step", new
            {
                kind = "backup",
                backup.Succeeded,
                backup.Verified,
                backup.Cancelled,
                backup.BackupFolder,
                backup.FileCount,
                backup.TotalBytes,
                backup.Skipped,
                Preflight = backup.Preflight?.Describe(),
                backup.Errors
            });
            if (backup.Cancelled)
            {
                Say(string.Join(" ", backup.Errors));
                throw End(WorkflowState.Cancelled);
            }

            // Both creation and verification must succeed. A copy that was not checked is not
            // accepted.
            if (!backup.Succeeded || !backup.Verified)
            {
                Say("The backup copy could not be made or checked: " + string.Join(" ", backup.Errors) + " Nothing was changed.");
                throw End(WorkflowState.Failed);
            }

            // Saved and published at once, so a later failure still leaves a record to roll back
            // from.
            _safety = SafetyRecord.ForBackup(SourceFolder, backup);
            SaveRecord(_safety, "safety-record.json");
            PublishRollbackState();
            Say($"The backup copy is made and checked: {backup.BackupFolder} ({Plural(backup.FileCount, "file", "files")}).");
        }

        if (safety.Commit)
        {
            GitStatus status = _services.Git.GetStatus(SourceFolder);
            // Without permission to include uncommitted changes, the commit step aborts on a dirty
            // working tree.
            var handling = safety.IncludeUncommittedChanges
                ? UncommittedChangesHandling.IncludeInSnapshot
                : UncommittedChangesHandling.Abort;

            // Here _ct only keeps the task from starting. Once the commit runs, it is not
            // interrupted.
            SafetyStepResult commit = await Task.Run(() =>
                new GitSafetyStep(_services.Git).Run(status, safety.CommitMessage, handling, SourceFolder), _ct).ConfigureAwait(false);

            Log("safety_step", new
            {
                kind = "commit",
                commit.Succeeded,
                commit.Error,
                commitHash = commit.Record?.CommitHash,
                branch = commit.Record?.Branch,
                repository = commit.Record?.RepositoryRoot
            });
            if (!commit.Succeeded || commit.Record is null)
            {
                Say((commit.Error ?? "The snapshot commit could not be made.") + " Nothing was changed.");
                throw End(WorkflowState.Failed);
            }

            _commitRecord = commit.Record;
            // On its own, the commit record takes the main record file name. After a backup it
            // gets a separate file.
            SaveRecord(commit.Record, _safety is null ? "safety-record.json" : "safety-record-commit.json");
            PublishRollbackState();
            Say("The snapshot commit is made: " + commit.Record.Description + ".");
        }
    }

    private void SaveRecord(SafetyRecord record, string fileName)
    {
        try
        {
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(_session.Log.Folder, fileName), record.ToJson(), new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say($"I could not save {fileName} in the session folder ({ex.Message.Trim()}), but the safety step itself worked.");
        }
    }

    // -------------------------------------------------------------- apply

    /// <summary>Applies the kit plus the approved AI plan, all under one safety copy.</summary>
    private async Task ApplyFirstPlanAsync(PlanBundle bundle)
    {
        // A null result means nothing was written, or a partial write was undone. Either way the
        // first plan ends the run as Failed.
        ApplyResult result = await ApplyBundleAsync(bundle).ConfigureAwait(false);
        if (result is null)
            throw End(WorkflowState.Failed);

        Say("I changed " + Plural(result.Applied.Count, "file", "files") + " in your project.");
    }

    /// <summary>Applies one approved bundle. When only some files could be written, the whole integration is rolled back
    /// and null is returned.</summary>
    private async Task<ApplyResult> ApplyBundleAsync(PlanBundle bundle)
    {
        _ct.ThrowIfCancellationRequested();
        Progress(WorkflowState.Applying, "Applying the plan.");

        // The set of paths the user approved. Paths compare without regard to case.
        var approved = new HashSet<string>(bundle.Set.Paths, StringComparer.OrdinalIgnoreCase);
        // The write itself is not interrupted: a half-written file would be worse than a finished one. The run notes the request
        // once and stops at the point where the write finished, so the user keeps a complete, checked state.
        var watch = Stopwatch.StartNew();
        // Set inside the progress callback, so the stop notice is shown only once.
        bool stopNoted = false;
        ReportProgress(new ProgressDetail(ProgressPhase.Applying, 0, bundle.Set.Edits.Count,
            "Applying the plan. Stop isn't available while files are written; it takes a few seconds.",
            TimeSpan.Zero, ProgressDetail.CanStop(ProgressPhase.Applying)));
        // Neither the task nor the applier gets a token: once started, the write always runs to
        // the end.
        ApplyResult result = await Task.Run(() =>
            ChangeApplier.Apply(bundle.Set, bundle.Preview, SourceFolder, approved,
                _garrino.Root,
                p =>
                {
                    ReportProgress(new ProgressDetail(ProgressPhase.Applying, p.Current, p.Total,
                        p.RelativePath is null
                            ? $"Writing {p.Total} files"
                            : $"Written {p.Current} of {p.Total}: {p.RelativePath.Replace('\\', '/')}",
                        watch.Elapsed, false));
                    if (_ct.IsCancellationRequested && !stopNoted)
                    {
                        stopNoted = true;
                        _ui.Progress(WorkflowState.Applying,
                            "Stop was requested, but files are being written and that can't be interrupted. The change is finished first, then the run stops and you can roll back.");
                    }
                }), CancellationToken.None).ConfigureAwait(false);

        // Logs every written file, and the errors when the write failed.
        LogEdits(result, bundle.Set);

        if (result.Succeeded)
        {
            // Merge, file info and manifest come before publishing. The manifest reads _applied
            // and _fileInfo, and the published state must include the manifest's own entry.
            _applied = PlanAssembler.Merge(_applied, result);
            RecordFileInfo(bundle.Set);
            WriteManifest();
            PublishRollbackState();
            // The finished write is reported; a stop requested meanwhile ends the run here, before the build.
            ReportProgress(new ProgressDetail(ProgressPhase.Applied, result.Applied.Count, result.Applied.Count,
                "Applied " + Plural(result.Applied.Count, "file", "files") + ".", watch.Elapsed, true));
            // A stop is honoured only here, after the state is published, so a rollback can cover
            // every file that was written.
            if (_ct.IsCancellationRequested)
            {
                Say("Stop was requested while files were written, so the change was finished first: "
                    + Plural(result.Applied.Count, "file", "files") + " changed. I stopped here without building the project. You can roll back the integration.");
                throw End(WorkflowState.Cancelled);
            }
            return result;
        }

        // Nothing was written, so there is nothing to undo. The caller decides whether the run
        // stops.
        if (result.Applied.Count == 0)
        {
            Say("The change could not be applied: " + string.Join(" ", result.Errors));
            return null;
        }

        // A half-applied integration is not one the report may claim, so it is undone.
        Say("Not every file could be written: " + string.Join(" ", result.Errors) + " I undo the files that were already changed.");
        // The partial result is merged too, so the rollback covers the files written before the
        // failure.
        _applied = PlanAssembler.Merge(_applied, result);
        RecordFileInfo(bundle.Set);
        PublishRollbackState();

        // Without a safety record the written files stay as they are. Null is returned either way.
        if (PrimaryRecord is not null)
        {
            await RollbackCoreAsync(PrimaryRecord, _applied).ConfigureAwait(false);
            _rolledBack = true;
            _rollbackNote = "Not every file could be written, so the integration was undone.";
            PublishRollbackState();
        }

        return null;
    }

    private void LogEdits(ApplyResult result, ChangeSet set)
    {
        foreach (var file in result.Applied)
        {
            var edit = set.Edits.FirstOrDefault(e => string.Equals(ChangeSet.NormalizeRelativePath(e.RelativePath),
                ChangeSet.NormalizeRelativePath(file.RelativePath), StringComparison.OrdinalIgnoreCase));
            Log("edit", new { file.RelativePath, action = file.Action.ToString(), file.Created, origin = edit?.Origin.ToString(), purpose = edit?.Purpose, containsSecret = edit?.ContainsSecret ?? false });
        }
        if (!result.Succeeded)
            Log("edit", new { failed = true, errors = result.Errors });
    }

    private void RecordFileInfo(ChangeSet set)
    {
        foreach (var edit in set.Edits)
        {
            string key = ChangeSet.NormalizeRelativePath(edit.RelativePath);
            // TryAdd keeps the first origin and purpose, so a later repair of the same file does
            // not relabel it.
            _fileInfo.TryAdd(key, (edit.Origin, edit.Purpose));
            // Once marked, a file stays a vendor-code file for the whole run. Its hash is left out
            // of the manifest and its text out of repair prompts.
            if (edit.ContainsSecret)
                _secretFiles.Add(key);
            foreach (string citation in edit.Citations)
                _citations.Add(citation);
        }
    }

    private async Task<RollbackResult> RollbackCoreAsync(SafetyRecord record, ApplyResult applied, bool? deleteCreatedFiles = null)
    {
        Progress(WorkflowState.RollingBack, "Undoing the integration.");

        // Normalized paths of the files the run created. These are what the user is asked about.
        var created = applied.Applied.Where(f => f.Created).Select(f => ChangeSet.NormalizeRelativePath(f.RelativePath)).ToList();

        // Asked here when the caller did not decide; without files created there is nothing to ask.
        bool deleteCreated = deleteCreatedFiles ?? false;
        // deleteCreated starts as false, so created files stay unless the caller or the user
        // chooses deletion.
        if (deleteCreatedFiles is null && created.Count > 0)
            deleteCreated = await _ui.ConfirmDeleteCreatedFilesAsync(created, _ct).ConfigureAwait(false);

        // _ct only keeps the task from starting. A stop before the start arrives as
        // OperationCanceledException.
        RollbackResult result = await Task.Run(() => _services.Rollback.Rollback(record, applied, deleteCreated), _ct).ConfigureAwait(false);

        Log("rollback", new { Kind = record.Kind.ToString(), deleteCreatedFiles = deleteCreated, result.Succeeded, result.Restored, result.Deleted, result.DeletedDirectories, result.LeftInPlace, result.Errors });

        var text = new StringBuilder();
        text.Append(result.Succeeded ? "The integration is undone. " : "The integration could only be undone in part. ");
        text.Append(Plural(result.Restored.Count, "file was", "files were")).Append(" restored");
        if (result.Deleted.Count > 0)
            text.Append(", ").Append(Plural(result.Deleted.Count, "created file was", "created files were")).Append(" deleted");
        // Files left in place are mentioned only when the user chose to keep them.
        if (result.LeftInPlace.Count > 0 && !deleteCreated)
            text.Append(", ").Append(Plural(result.LeftInPlace.Count, "created file was", "created files were")).Append(" left in place as you asked");
        text.Append('.');
        if (result.Errors.Count > 0)
            text.Append(' ').Append(string.Join(" ", result.Errors));
        Say(text.ToString());

        return result;
    }

    /// <summary>Undoes a previous run from its outcome, for a user who closed the window. The session of that run is used
    /// again when the outcome carries it; otherwise a new session is started.</summary>
    public async Task<RollbackResult> RollbackOutcomeAsync(WorkflowOutcome outcome, bool? deleteCreatedFiles = null)
    {
        // Reusing the earlier session keeps the log folder and a redactor that already holds the
        // credentials and vendor code registered then.
        if (outcome.Session is not null)
        {
            _session = outcome.Session;
            _prompts = new PromptBuilder(_session.Scrubber, _session.Redactor);
        }
        else
        {
            StartSession();
        }

        var record = outcome.SafetyRecord ?? outcome.CommitRecord;
        // Same rule as RollbackState.CanRollback and the rollback preview.
        if (record is null || outcome.ApplyResult is null || outcome.ApplyResult.Applied.Count == 0)
        {
            Say("There is nothing to roll back: no safety step was made or no file was changed.");
            return new RollbackResult { Succeeded = false, Errors = ["There is nothing to roll back."] };
        }

        try
        {
            return await RollbackCoreAsync(record, outcome.ApplyResult, deleteCreatedFiles).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Say("The rollback was cancelled. No file was changed by it.");
            return new RollbackResult { Succeeded = false, Errors = ["The rollback was cancelled."] };
        }
    }

    /// <summary>Output, diagnostics and test names reach the user, the log and the report; run output may carry environment values.</summary>
    private BuildResult RedactBuild(BuildResult build)
    {
        // Every text taken from command output is redacted. The success flag and the build kind
        // are copied unchanged.
        return new BuildResult
        {
            Succeeded = build.Succeeded,
            Kind = build.Kind,
            Summary = Redactor.Redact(build.Summary),
            Steps = build.Steps.Select(s => s with { CommandLine = Redactor.Redact(s.CommandLine), OutputTail = Redactor.Redact(s.OutputTail), Description = Redactor.Redact(s.Description) }).ToList(),
            Tests = build.Tests with
            {
                Note = Redactor.Redact(build.Tests.Note),
                SkippedTests = build.Tests.SkippedTests.Select(t => new SkippedTest(Redactor.Redact(t.Name), Redactor.Redact(t.Reason))).ToList(),
            },
        };
    }

    /// <summary>Builds the project and runs the module tests. This check is not sent to the AI.</summary>
    private async Task<BuildResult> VerifyAsync()
    {
        Progress(WorkflowState.Verifying, "Building the project to check the change.");

        // The integration may have added a project or another module: the snapshot from the start of the run then no longer
        // covers the build the kit now needs. Inspect again so the build system, the frameworks and the project list match
        // the files actually on disk; the manifest of this run has already been written.
        ProjectInspection inspection = _services.Inspector.Inspect(SourceFolder, _parsed, _garrino);
        // If the second inspection fails or finds no language, the inspection from the start of
        // the run is used.
        if (!inspection.Exists || !inspection.Language.HasValue)
            inspection = _inspection;

        // Passes the Python modules the run modified or the AI created, except those under a path
        // segment named "garrino".
        var modules = (_applied?.Applied ?? Array.Empty<AppliedFile>())
            .Where(f => f.RelativePath.EndsWith(".py", StringComparison.OrdinalIgnoreCase))
            .Where(f => f.Action == EditAction.Modify || _fileInfo.TryGetValue(ChangeSet.NormalizeRelativePath(f.RelativePath), out var info) && info.Origin == EditOrigin.Ai)
            .Select(f => ChangeSet.NormalizeRelativePath(f.RelativePath).Replace('\\', '/'))
            .Where(p => !p.Split('/').Any(s => s.Equals("garrino", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // The phase says why a pause hurts ("your project is half-prepared"); the step text names the exact command.
        ProgressPhase phase = ProgressPhase.Building;
        string stepText = "Building the project";
        int stepNumber = 0;
        var watch = Stopwatch.StartNew();
        BuildResult raw;
        try
        {
            // phase, stepText and stepNumber are captured by the ticker and updated from the
            // verifier callback, so each tick names the current step.
            using var wait = StartTicker(t => new ProgressDetail(phase, stepNumber, 0, stepText, t,
                ProgressDetail.CanStop(phase)));
            // The verifier gets _ct but the task does not, so a stop comes back from the verifier
            // as OperationCanceledException.
            raw = await Task.Run(() => _services.BuildVerifier.Verify(inspection, modules, _ct, step =>
            {
                phase = step.IsTest ? ProgressPhase.Testing : ProgressPhase.Building;
                stepText = step.Description;
                stepNumber = step.Index;
                // The progress names the step that is running.
                ReportProgress(new ProgressDetail(phase, step.Index, 0, step.Description, watch.Elapsed,
                    ProgressDetail.CanStop(phase)));
            }), CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_ct.IsCancellationRequested)
        {
            // Only a stop the user requested becomes BuildStopped. Any other cancellation
            // propagates.
            return BuildStopped(phase == ProgressPhase.Testing);
        }

        // Redacted before anything is logged, said to the user or kept in _lastBuild.
        BuildResult build = RedactBuild(raw);

        foreach (var step in build.Steps)
            Log("command", new { step = step.Description, step.CommandLine, step.ExitCode, step.TimedOut, step.OutputTail });
        Log("build", new
        {
            build.Succeeded,
            Kind = build.Kind.ToString(),
            build.Summary,
            steps = build.Steps.Count,
            tests = build.Tests.HasInformation ? new { outcome = build.Tests.Outcome.ToString(), build.Tests.Passed, build.Tests.Failed, build.Tests.Skipped, description = build.Tests.Describe() } : null
        });

        _lastBuild = build;

        Say(build.Succeeded
            ? "The build check passed. " + build.Summary
            : build.Kind == BuildKind.NotAvailable
                ? "I could not build your project here. " + build.Summary
                : "The build check failed. " + build.Summary);

        // The build verifier carries the classification and the advice.
        if (build.EnvironmentProblem is { } environmentProblem)
        {
            Log("build", new { step = "environment problem", code = environmentProblem.Code, title = environmentProblem.Title });
            Say($"This is a problem of this computer, not of the integration: {environmentProblem.Title}. {environmentProblem.Advice}");
        }

        return build;
    }

    /// <summary>The user stopped the build or test run: no failure dialog and no repair round can follow a deliberate stop.
    /// The project keeps the applied changes; the report names the step that was cut short and is labelled as an
    /// interruption, never as a build failure.</summary>
    private BuildResult BuildStopped(bool duringTests)
    {
        // The run goes on under no cancellation, so the safety copy, the report and the rollback scope cannot be cut short by the
        // stop that has just been honoured.
        _ct = CancellationToken.None;

        string step = duringTests ? "The test run" : "The build";
        Progress(WorkflowState.BuildStopped, $"{step} was stopped.");
        Say($"{step} was stopped. Your project still has the approved changes. "
            + "You can let the AI propose a fix, roll back the integration, or keep the files as they are.");

        // Kind FullBuild keeps the result inside the failure loop of VerifyAndFixAsync;
        // NotAvailable would end that loop.
        var build = new BuildResult
        {
            Succeeded = false,
            Stopped = true,
            Kind = BuildKind.FullBuild,
            Summary = $"{step} was stopped by you before it finished, so it is not known whether the project builds.",
        };
        _lastBuild = build;
        Log("build", new { step = "stopped", duringTests });
        return build;
    }

    /// <summary>Builds, then while the result is a failure asks the user what to do: fix with AI, build again, roll back or keep
    /// the files. A fix round is followed by another build; at most <see cref="MaxFixRounds"/> rounds run.</summary>
    private async Task<WorkflowState> VerifyAndFixAsync()
    {
        BuildResult build = await VerifyAsync().ConfigureAwait(false);
        // NotAvailable is not treated as a failure to repair. The run completes and the report
        // asks the user to build the project.
        while (!build.Succeeded && build.Kind != BuildKind.NotAvailable)
        {
            // Rollback reports Failed. KeepAsIs and reaching the round limit report Completed.
            BuildFailureChoice choice = await _ui.OnBuildFailedAsync(build, _ct).ConfigureAwait(false);
            Log("build", new { step = "choice", choice = choice.ToString() });

            if (choice == BuildFailureChoice.KeepAsIs)
                break;

            if (choice == BuildFailureChoice.Rollback)
            {
                // Without a record or applied files there is nothing to undo, but the run still
                // reports Failed.
                if (PrimaryRecord is not null && _applied is not null)
                {
                    await RollbackCoreAsync(PrimaryRecord, _applied).ConfigureAwait(false);
                    _rolledBack = true;
                    _rollbackNote = "The build failed and you chose to roll back, so the integration was undone.";
                    PublishRollbackState();
                }
                return Report(WorkflowState.Failed);
            }

            if (choice == BuildFailureChoice.BuildAgain)
            {
                Say("I build the project again.");
                build = await VerifyAsync().ConfigureAwait(false);
                continue;
            }

            // Checked after BuildAgain: a stopped build the user asked to repair is rebuilt first,
            // and nothing is sent.
            if (build.Stopped)
            {
                // A stopped step carries no build output, so a repair round could only guess; build again instead.
                Say("The build was stopped, so there is no build output to repair from. I build the project again first.");
                build = await VerifyAsync().ConfigureAwait(false);
                continue;
            }

            if (_fixRoundsDone >= MaxFixRounds)
            {
                Say($"I already tried to fix the build {MaxFixRounds} times, so I do not try again. The files stay as they are; you can still roll back.");
                break;
            }

            // Counted before the round so the fix view shows its number. The flag is reset so a
            // refusal from an earlier round does not carry over.
            _fixRoundsDone++;
            _fixSendDeclined = false;
            // A round that ends without being applied and without a refusal still uses up a round,
            // and the same build is offered again.
            if (await FixRoundAsync(build).ConfigureAwait(false))
            {
                build = await VerifyAsync().ConfigureAwait(false);
            }
            else if (_fixSendDeclined)
            {
                _fixRoundsDone--; // the user refused the repair transfer: no round ran
            }
        }
        return Report(WorkflowState.Completed);
    }

    private WorkflowState Report(WorkflowState state)
    {
        Progress(WorkflowState.Reporting, "Writing the report.");
        _report = BuildAndSaveReport(state);
        return state;
    }

    private string ShortenProjectPaths(string text)
    {
        // Trailing separators are trimmed so "C:\src\" and "C:\src" behave the same. An empty root
        // leaves the text unchanged.
        string root = SourceFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (root.Length == 0)
            return text;
        foreach (char sep in new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }.Distinct())
            text = text.Replace(root + sep, "", StringComparison.OrdinalIgnoreCase);
        // Prefixed paths are replaced first and the bare root last: "C:\src\app\main.cs" becomes
        // "app\main.cs", and "C:\src" alone becomes ".".
        return text.Replace(root, ".", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The failed build's output, redacted like every other value the assistant sends, shortened from the beginning.</summary>
    private string FailedOutput(BuildResult build)
    {
        var text = new StringBuilder();
        // Only steps that failed or timed out are included.
        foreach (var step in build.Steps.Where(s => s.ExitCode != 0 || s.TimedOut))
        {
            text.AppendLine($"Step: {step.Description}");
            text.AppendLine($"Command: {step.CommandLine}");
            text.AppendLine($"Exit code: {step.ExitCode}{(step.TimedOut ? " (timed out)" : "")}");
            text.AppendLine(step.OutputTail);
            text.AppendLine();
        }
        // If no step contributed text, the redacted summary is used instead.
        string output = Redactor.Redact(text.ToString()).TrimEnd();
        if (output.Length == 0)
            output = Redactor.Redact(build.Summary);
        // The end of the output is kept: 15,000 characters keep the last 12,000 behind the marker
        // line.
        return output.Length <= BuildOutputCharsForAi
            ? output
            : "... (the beginning is left out)\n" + output[^BuildOutputCharsForAi..];
    }

    /// <summary>
    /// A value outside 1..10 is clamped; an absent preference gives 3.
    /// </summary>
    private int BatchSize => Math.Clamp((_prefs?.QuestionBatchSize ?? RunPreferences.DefaultQuestionBatchSize), 1, 10);


    /// <summary>
    /// Three version parts, e.g. "1.4.2". "unknown" when the assembly has no version.
    /// </summary>
    internal static string AppVersion { get; } = typeof(WorkflowRun).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    private static readonly TimeSpan DefaultProgressInterval = TimeSpan.FromSeconds(1);
    private readonly List<UsageCount> _usage = new();
    private readonly Dictionary<string, (EditOrigin Origin, string Purpose)> _fileInfo = new(StringComparer.OrdinalIgnoreCase);
    private readonly SortedSet<string> _citations = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<PromptFile> _sharedFiles = new();
    private string _lastMessage = "";
    private string _rollbackNote = "";
    /// <summary>
    /// A GUID without dashes (32 hex digits). It identifies this run in the manifest.
    /// </summary>
    private readonly string _runId = Guid.NewGuid().ToString("N");
    private readonly HashSet<string> _secretFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _planWarnings = new();
    private IReadOnlyList<string> _planChanges = Array.Empty<string>();

    public WorkflowRun(WorkflowServices services, IVendorInteraction ui, CancellationToken ct,
        string requestText, RunPreferences preferences = null)
    {
        _services = services;
        _ui = ui;
        _ct = ct;
        _requestText = requestText;
        _prefs = preferences;
    }

    private SecretRedactor Redactor => _session.Redactor;
    private WorkflowChoices Choices => _planner.Choices;
    private string SourceFolder => _inspection.SourceFolder;

    /// <summary>Ends the run early with a final state.</summary>
    private static EndRunException End(WorkflowState state) => new(state);

    private void Say(string message)
    {
        _lastMessage = message;
        _ui.Say(message);
    }

    private void Progress(WorkflowState state, string message) => _ui.Progress(state, message);

    /// <summary>Writes one event to the session log.</summary>
    private void Log(string kind, object data) => _session.Log.Write(kind, data);

    /// <summary>Runs the whole run, from the request to the report. Always ends with a final state; the interaction owns
    /// presentation and receives the questions, the decisions and the notices the run produces.</summary>
    public async Task<WorkflowOutcome> ExecuteAsync()
    {
        // The session is started first, so every later path, the catches included, can log and
        // redact.
        StartSession();

        try
        {
            WorkflowState finalState = await RunCoreAsync().ConfigureAwait(false);
            return await FinishAsync(finalState).ConfigureAwait(false);
        }
        catch (EndRunException stop)
        {
            return await FinishAsync(stop.State).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The message says whether files were changed, so the user knows whether a rollback is
            // needed.
            Say("The request was cancelled." + (_applied?.Applied.Count > 0 ? " Files were already changed; you can still roll back." : " Nothing was changed."));
            return await FinishAsync(WorkflowState.Cancelled).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A surprise from a platform implementation or a host callback is a failed run with a recorded reason, not a torn-down application.
            Say("Something unexpected went wrong: " + Redactor.Redact(ex.Message)
                + (_applied?.Applied.Count > 0 ? " Files were already changed; you can still roll back." : " Nothing was changed."));
            return await FinishAsync(WorkflowState.Failed).ConfigureAwait(false);
        }
    }

    /// <summary>Creates the session log, the redactor with every saved credential, and the prompt builder.</summary>
    private void StartSession()
    {
        // Every saved credential is registered. A store that throws for one backend only skips
        // that backend.
        var redactor = _services.Redactor ?? new SecretRedactor();
        foreach (var backend in _services.Registry.Backends)
        {
            try { redactor.Register(_services.Credentials.GetSecret(backend.Id)); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }

        var log = _services.SessionLogFactory(redactor);
        _session = new SessionContext(log, redactor, new VendorCodeScrubber());
        _prompts = new PromptBuilder(_session.Scrubber, redactor);
    }

    /// <summary>The run from the request to the report.</summary>
    private async Task<WorkflowState> RunCoreAsync()
    {
        Progress(WorkflowState.Received, "The request was received.");
        Log("request", new { text = _requestText });

        _parsed = RequestParser.Parse(_requestText);
        Progress(WorkflowState.Understood, "The request was read.");
        Log("request", new
        {
            parsed = new
            {
                folder = _parsed.SourceFolder,
                tasks = _parsed.Tasks.ToString(),
                placement = _parsed.Placement?.ToString(),
                safety = _parsed.SafetyStep.ToString(),
                commitMessage = _parsed.WantsDescriptiveCommitMessage,
                declined = _parsed.DeclineReason is not null,
                unclearIn = _parsed.Unclear
            }
        });

        if (_parsed.DeclineReason is { } reason)
        {
            Say(reason);
            Progress(WorkflowState.Declined, "The request is not supported in the pilot.");
            throw End(WorkflowState.Declined);
        }

        string sourceFolder = await ResolveSourceFolderAsync().ConfigureAwait(false);
        // The resolved folder replaces the parsed one before the inspection, which reads
        // _parsed.SourceFolder.
        _parsed = _parsed with { SourceFolder = sourceFolder };

        InspectProject();

        await ClarifyAsync().ConfigureAwait(false);

        // The disclosure loads the shared files, the references and the kit, so planning sends
        // exactly what was confirmed.
        ActiveBackend active = await DiscloseAsync().ConfigureAwait(false);
        _active = active;

        PlanBundle bundle = await PlanAndApproveAsync().ConfigureAwait(false);
        // The safety step comes after approval and before the first write, so a rejected plan
        // makes no copy.
        await RunSafetyStepAsync().ConfigureAwait(false);
        await ApplyFirstPlanAsync(bundle).ConfigureAwait(false);
        return await VerifyAndFixAsync().ConfigureAwait(false);
    }

    /// <summary>A whitespace-only folder counts as no folder; a path that cannot be expanded is used exactly as the user typed it.</summary>
    private static string NormalizeFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return null;
        try
        {
            // Surrounding spaces and quotes are removed and a trailing separator is dropped: `
            // "C:\work\app\" ` becomes C:\work\app.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Trim().Trim('"')));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return folder.Trim();
        }
    }

    /// <summary>The folder the inspection works in: the one chosen in the folder selector or the one named in the request.
    /// When both name different folders (and the request text did not just cut the selector's folder at a space), the user
    /// chooses; after too many unusable answers the run stops. When neither names a folder, the user is asked for one.</summary>
    private async Task<string> ResolveSourceFolderAsync()
    {
        string byBar = NormalizeFolder(_prefs?.SourceFolder);
        string byText = NormalizeFolder(_parsed.SourceFolder);

        // Folders differing only in case count as the same. Also not a conflict: the request names
        // "C:\My" while the selector has "C:\My Project" and the request text contains "C:\My
        // Project".
        if (byBar is not null && byText is not null
            && !string.Equals(byBar, byText, StringComparison.OrdinalIgnoreCase)
            && !CutAtSpace(byText, byBar, _parsed.OriginalText))
        {
            var question = new Question(
                "source-folder-conflict",
                "SourceFolderConflict",
                "The folder selector says one folder and your request names another. Which folder should I use?",
                new[]
                {
                    new QuestionOption("bar", byBar, "The folder chosen in the folder selector."),
                    new QuestionOption("text", byText, "The folder named in your request.")
                });

            for (int attempt = 1; attempt <= MaxAskAttempts; attempt++)
            {
                _ct.ThrowIfCancellationRequested();

                Progress(WorkflowState.Clarifying, "Two different folders were named.");
                Log("question", DescribeQuestion(question));

                IReadOnlyList<Answer> result = await _ui.AskAsync(new[] { question }, _ct).ConfigureAwait(false);

                // A null result or a missing answer counts as no choice.
                Answer answer = (result ?? Array.Empty<Answer>()).FirstOrDefault(a => a.QuestionId == question.Id);
                var option = question.Options.FirstOrDefault(o => o.Id == answer?.OptionId);
                Log("answer", new { questionId = question.Id, question.Topic, OptionId = answer?.OptionId, accepted = option is not null });

                // The option's label is the folder path itself.
                if (option is not null)
                    return option.Label;

                // no answer, an empty one or an unknown one; the same question is asked again until the cap
                question = question with { Problem = "Please choose one of the two folders." };
            }

            Say("I did not get a clear answer about the folder, so I stop here. Nothing was changed.");
            throw End(WorkflowState.Failed);
        }

        // The selector's folder first, then the one from the request, and only then the user is
        // asked.
        return byBar ?? byText ?? await AskSourceFolderAsync().ConfigureAwait(false);
    }

    /// <summary>True when the text folder is the bar folder cut at a space: the bar folder continues the text folder with
    /// whitespace, compared without regard to case, and the request names the bar folder in full.</summary>
    internal static bool CutAtSpace(string textFolder, string barFolder, string requestText) =>
        barFolder.Length > textFolder.Length
        && barFolder.StartsWith(textFolder, StringComparison.OrdinalIgnoreCase)
        && char.IsWhiteSpace(barFolder[textFolder.Length])
        && requestText is not null && requestText.Contains(barFolder, StringComparison.OrdinalIgnoreCase);

    /// <summary>Asks the user for the folder of the source code, for when neither the request text nor the folder selector supplied one.</summary>
    private async Task<string> AskSourceFolderAsync()
    {
        Question question = QuestionPlanner.SourceFolderQuestion();

        for (int attempt = 1; attempt <= MaxAskAttempts; attempt++)
        {
            _ct.ThrowIfCancellationRequested();

            Progress(WorkflowState.Clarifying, "The folder of your source code is needed.");
            Log("question", DescribeQuestion(question));

            // The answer is null when the dialog is closed or cancelled.
            IReadOnlyList<Answer> results = await _ui.AskAsync(new[] { question }, _ct).ConfigureAwait(false);
            // Surrounding quotes are stripped before validation.
            string candidate = (results ?? Array.Empty<Answer>())
                .FirstOrDefault(a => a.QuestionId == question.Id)?.FreeText?.Trim().Trim('"');
            string rejection = question.Validation.Check(candidate);
            Log("answer", new { questionId = question.Id, question.Topic, answer = candidate, accepted = rejection is null, problem = rejection });

            if (rejection is null)
                return Path.GetFullPath(candidate!);

            question = question with { Problem = rejection };
        }

        Say("I did not get a usable folder, so I stop here. Nothing was changed.");
        throw End(WorkflowState.Failed);
    }

    /// <summary>Checks everything about the project the AI is not used for. Nothing is changed here.</summary>
    private void InspectProject()
    {
        // Checked first: without an installation nothing is inspected.
        _garrino = _services.GarrinoLocator();
        if (!_garrino.IsFound)
        {
            Say(_garrino.NotFoundMessage ?? "Sentinel GARRINO was not found on this computer.");
            throw End(WorkflowState.Failed);
        }

        // Logged before the checks below, so an unsupported project is on record too.
        ProjectInspection inspection = _inspection = _services.Inspector.Inspect(_parsed.SourceFolder, _parsed, _garrino);
        Log("inspection", new
        {
            folder = inspection.SourceFolder,
            exists = inspection.Exists,
            error = inspection.Error,
            language = inspection.Language?.ToString(),
            unsupportedReason = inspection.UnsupportedReason,
            garrinoSupport = inspection.GarrinoSupportMessage,
            buildSystem = inspection.BuildSystem.ToString(),
            buildFile = inspection.BuildFile,
            entryPoints = inspection.EntryPoints.Select(e => $"{e.RelativePath}:{e.Line} {e.Kind}").ToList(),
            settings = inspection.SettingsLocations.Select(e => $"{e.RelativePath}:{e.Line} {e.Kind}").ToList(),
            garrinoUsage = inspection.ExistingGarrinoUsage.Count,
            unmanagedGarrinoUsage = inspection.UnmanagedGarrinoUsage.Count,
            earlierIntegration = inspection.EarlierIntegration is { Exists: true } earlier
                ? new { manifest = earlier.ManifestPath, runs = earlier.Manifest?.Runs.Count ?? 0, markers = earlier.MarkerFiles.Count, features = earlier.FeatureLines.Count }
                : null,
            tests = inspection.Tests.Describe(),
            alreadyLoggedIn = inspection.HasGarrinoLoginSession,
            ambiguities = inspection.Ambiguities,
            git = new { repository = inspection.Git.IsRepository, branch = inspection.Git.Branch, dirty = inspection.Git.HasUncommittedChanges }
        });

        if (!inspection.Exists)
        {
            Say(inspection.Error ?? "The source folder does not exist.");
            Progress(WorkflowState.Unsupported, "The source folder cannot be inspected.");
            throw End(WorkflowState.Unsupported);
        }

        if (inspection.UnsupportedReason is not null || inspection.Language is null)
        {
            Say(inspection.UnsupportedReason ?? "I could not recognize a supported project in this folder.");
            Progress(WorkflowState.Unsupported, "The project is not supported.");
            throw End(WorkflowState.Unsupported);
        }

        if (inspection.GarrinoSupportMessage is not null || inspection.GarrinoSupport is { Available: false })
        {
            Say(inspection.GarrinoSupportMessage ?? "The Sentinel GARRINO installation cannot be used for this language.");
            Progress(WorkflowState.Unsupported, "Sentinel GARRINO has no binding for this language here.");
            throw End(WorkflowState.Unsupported);
        }

        string summary = DescribeInspection(inspection);
        Progress(WorkflowState.Inspected, "The project was inspected.");
        Say("I looked at your project (nothing was changed):\n" + summary);
    }

    internal static string DescribeInspection(ProjectInspection inspection)
    {
        var text = new StringBuilder();
        string language = inspection.Language is { } lang ? ProjectInspector.DisplayName(lang) : "unknown";
        text.Append("- Language: ").Append(language);
        if (!string.IsNullOrWhiteSpace(inspection.LanguageEvidence))
            text.Append(" (").Append(inspection.LanguageEvidence).Append(')');
        text.AppendLine();

        text.Append("- Build: ").Append(inspection.BuildSystem);
        if (inspection.BuildFile is not null)
            text.Append(", project file ").Append(inspection.BuildFile);
        if (inspection.TargetFrameworks.Count > 0)
            text.Append(", target ").Append(string.Join(", ", inspection.TargetFrameworks));
        text.AppendLine();

        // Secondary entry points are left out.
        var entries = inspection.EntryPoints.Where(e => !CodeLocationKinds.IsSecondaryEntry(e.Kind)).Take(4).ToList();
        text.Append("- Entry point: ").AppendLine(entries.Count == 0
            ? "not found"
            : string.Join(", ", entries.Select(e => $"{e.RelativePath}:{e.Line} ({e.Kind})")));

        if (inspection.SettingsLocations.Count > 0)
            text.Append("- Settings save and load code: ").AppendLine(string.Join(", ",
                inspection.SettingsLocations.Take(6).Select(e => $"{e.RelativePath}:{e.Line} ({e.Kind})")));

        EarlierIntegration earlier = inspection.EarlierIntegration;
        if (earlier is { Exists: true })
        {
            text.Append("- Earlier integration by GARRINO Integration Assistant: ");
            int runs = earlier.Manifest?.Runs.Count ?? 0;
            // A manifest with runs is described by its runs; otherwise the integration was found
            // by its marker comments.
            text.Append(runs > 0 ? Plural(runs, "run", "runs") + " recorded in " + earlier.ManifestPath : "found by its marker comments");
            IReadOnlyList<string> features = earlier.FeatureLines;
            if (features.Count > 0)
                text.Append("; features: ").Append(string.Join("; ", features.Take(6)));
            IReadOnlyList<string> files = earlier.CodeFiles;
            if (files.Count > 0)
                text.Append("; files: ").Append(string.Join(", ", files.Take(8)));
            text.AppendLine();
        }
        else if (earlier?.ManifestProblem is not null)
        {
            text.Append("- A manifest of GARRINO Integration Assistant exists but cannot be read: ").AppendLine(earlier.ManifestProblem);
        }

        if (inspection.UnmanagedGarrinoUsage.Count > 0)
        {
            text.Append("- Sentinel GARRINO code that GARRINO Integration Assistant did not write: ")
                .Append(inspection.UnmanagedGarrinoUsage.Count)
                .Append(" place(s) in ")
                .AppendLine(string.Join(", ", inspection.UnmanagedGarrinoUsage.Select(u => u.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Take(6)));
        }
        else if (inspection.ExistingGarrinoUsage.Count > 0 && earlier is not { Exists: true })
        {
            // Shown only when no earlier assistant integration exists, so its own GARRINO calls
            // are not counted twice.
            text.Append("- Existing Sentinel GARRINO code: ").Append(inspection.ExistingGarrinoUsage.Count).AppendLine(" place(s)");
        }

        if (inspection.Tests.Exists)
            text.Append("- Existing tests: ").AppendLine(inspection.Tests.Describe());

        // A branch name of "HEAD" is shown as a detached HEAD.
        text.Append("- Git: ").Append(inspection.Git.IsRepository
            ? "repository on " + (inspection.Git.Branch is null or "HEAD" ? "a detached HEAD" : "branch " + inspection.Git.Branch)
                + (inspection.Git.HasUncommittedChanges ? " with uncommitted changes" : ", no uncommitted changes")
            : "not a git repository");

        return text.ToString().TrimEnd();
    }

    private static object DescribeQuestion(Question q) => new
    {
        q.Id,
        q.Topic,
        q.Text,
        q.Problem,
        defaultOption = q.DefaultOptionId,
        allowsFreeText = q.AllowFreeText,
        options = q.Options.Select(o => new { o.Id, o.Label, o.Citation, o.RequiresFreeText, o.Suggested, o.SuggestedReason, o.Enabled, o.DisabledReason }).ToList()
    };

    /// <summary>Question topics that only steer this run; their answers are not sent to the AI.</summary>
    private static readonly HashSet<string> TopicsNotSentToTheAi = new(StringComparer.Ordinal)
    {
        "SourceFolder", "SourceFolderConflict", "SafetyConflict", "SafetyStep",
        "NotARepository", "GitCommit", "DirtyRepository", "CommitMessage", "BackupFolder",
    };

    /// <summary>Asks the fewest questions possible and stops as soon as the run can continue safely.</summary>
    private async Task ClarifyAsync()
    {
        Progress(WorkflowState.Clarifying, "A few questions before I plan the change.");

        _planner = new QuestionPlanner(_parsed, _inspection, _garrino, _services.Settings, _prefs);
        // Counts asks per question id across all batches. A fourth ask of the same question stops
        // the run.
        var attempts = new Dictionary<string, int>(StringComparer.Ordinal);

        for (;;)
        {
            _ct.ThrowIfCancellationRequested();

            IReadOnlyList<Question> next = _planner.NextQuestions();

            // A blocking problem fails the run; a stop reason cancels it.
            if (_planner.BlockingProblem is not null)
            {
                Say(_planner.BlockingProblem);
                throw End(WorkflowState.Failed);
            }

            if (_planner.StopReason is not null)
            {
                Say(_planner.StopReason);
                throw End(WorkflowState.Cancelled);
            }

            if (next.Count == 0)
                break;

            // Only the first BatchSize questions are asked. The rest come back from NextQuestions
            // in a later pass.
            var batch = next.Take(BatchSize).ToList();
            foreach (var q in batch)
            {
                attempts[q.Id] = attempts.GetValueOrDefault(q.Id) + 1;
                if (attempts[q.Id] > MaxAskAttempts)
                {
                    Say("I did not get a usable answer to \"" + q.Text + "\", so I stop here. Nothing was changed.");
                    throw End(WorkflowState.Failed);
                }
                Log("question", DescribeQuestion(q));
            }

            IReadOnlyList<Answer> results = await _ui.AskAsync(batch, _ct).ConfigureAwait(false);
            // A closed dialog gives null, and every question of the batch is then recorded as
            // unanswered.
            results ??= Array.Empty<Answer>();
            foreach (var q in batch)
            {
                var answer = results.FirstOrDefault(a => string.Equals(a.QuestionId, q.Id, StringComparison.Ordinal));
                // Returns the rejection text, or null when the answer was accepted.
                string rejected = _planner.Record(q, answer);
                Log("answer", new { questionId = q.Id, q.Topic, answer?.OptionId, answer?.FreeText, accepted = rejected is null, problem = rejected });
            }
        }

        _planner.Complete();
    }

    private Task<WorkflowOutcome> FinishAsync(WorkflowState state)
        => Task.FromResult(Finish(state));

    private WorkflowOutcome Finish(WorkflowState state)
    {
        // A changed project always gets a report; a repeated finish writes it only when the state moved on.
        if (_applied?.Applied.Count > 0 && (_report is null || _report.Outcome != state))
        {
            Progress(WorkflowState.Reporting, "Writing the report.");
            _report = BuildAndSaveReport(state);
        }

        // A repeated Finish keeps the existing report when the state has not changed.
        Progress(state, StateMessage(state));

        var safety = _safety ?? _commitRecord;
        // The backup record first, the same as PrimaryRecord.
        var outcome = new WorkflowOutcome(state, _report, safety, _applied, _session.Log.Path)
        {
            Message = _lastMessage,
            // With a backup as the primary record, the commit record is handed over on its own.
            CommitRecord = _safety is not null ? _commitRecord : null,
            // A later rollback gets the folder and the redactor back from the session.
            Session = _session,
            SecretFiles = _secretFiles.ToList(),
        };

        return outcome;
    }

    private static string StateMessage(WorkflowState state) => state switch
    {
        WorkflowState.Completed => "The integration is finished.",
        WorkflowState.Declined => "The request is not supported in the pilot.",
        WorkflowState.Unsupported => "The project cannot be handled.",
        WorkflowState.Cancelled => "The run was cancelled.",
        WorkflowState.Failed => "The run failed.",
        _ => state.ToString()
    };

    /// <summary>
    /// The count is formatted invariantly. Only 1 takes the singular: "0 files", "1 file", "2
    /// files".
    /// </summary>
    internal static string Plural(int count, string singular, string plural) =>
        count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? singular : plural);

    /// <summary>Writes the manifest of the integration with this run added. A recording that fails never fails the integration.</summary>
    private void WriteManifest()
    {
        // Nothing is recorded before the kit is prepared and files have been applied.
        if (_kit is null || _applied is null)
            return;

        string manifestPath = GarrinoIntegrationKit.ManifestRelativePath(_inspection);
        string manifestKey = ChangeSet.NormalizeRelativePath(manifestPath);

        // A link in the path would send the read and the write outside the source folder, so such a path stops the recording.
        string absolute = PathSafety.ResolveRelative(SourceFolder, manifestPath, out string pathError);
        // A path that cannot be resolved, or one that passes through a link, stops the recording
        // but never the run.
        if (absolute is null || PathSafety.HasReparsePoint(SourceFolder, absolute))
        {
            Say($"I could not record the integration in {manifestPath.Replace('/', '\\')} ({pathError ?? "the path goes through a link"}). The integration itself is not affected.");
            return;
        }

        try
        {
            var manifest = new IntegrationManifest();
            bool existed = File.Exists(absolute);
            if (existed)
            {
                byte[] previousBytes = File.ReadAllBytes(absolute);
                var previous = DecodedText.TryDecode(previousBytes);
                // The existing manifest is kept only if it decodes and parses. Otherwise a new
                // manifest holds just this run.
                if (previous is not null && IntegrationManifest.TryParse(previous.Text, out IntegrationManifest parsed, out _) && parsed is not null)
                    manifest = parsed;
                // an unreadable existing manifest is replaced by a recording of this run
            }

            // Written with CRLF line ends.
            string json = manifest.WithRun(BuildManifestRun(manifestKey)).ToJson("\r\n");
            byte[] utf8 = new UTF8Encoding(false).GetBytes(json);

            // Record which directories WE create, so rollback can delete exactly those again (and no pre-existing one).
            var createdDirectories = new List<string>();
            var pending = new Stack<string>();
            // Walks up to the nearest existing folder, then creates the missing ones from the top
            // down. Each one is recorded relative to the source folder.
            for (string folder = Path.GetDirectoryName(absolute); !Directory.Exists(folder); )
            {
                pending.Push(folder);
                folder = Path.GetDirectoryName(folder) ?? throw new IOException("the folder is not valid");
            }
            while (pending.Count > 0)
            {
                string folder = pending.Pop();
                Directory.CreateDirectory(folder);
                createdDirectories.Add(Path.GetRelativePath(SourceFolder, folder));
            }

            // The entry below is recorded only after the write succeeded.
            PathSafety.WriteAtomic(absolute, utf8, false);
            // The hash is taken from the bytes written, not read back from disk.
            var applied = new AppliedFile(manifestKey, EditAction.Create, !existed, PathSafety.Sha256Hex(utf8), existed);

            var recorded = new ApplyResult
            {
                Succeeded = true,
                Applied = new[] { applied },
                CreatedDirectories = createdDirectories,
            };
            _applied = PlanAssembler.Merge(_applied, recorded);
            // Overwrites any earlier entry, unlike RecordFileInfo, so the manifest always counts
            // as written by the kit.
            _fileInfo[manifestKey] = (EditOrigin.Kit, "Record this integration (the features and the files with their SHA-256 values) for later runs");

            // The count includes this run unless the manifest already listed this run id.
            Log("manifest", new { file = manifestKey, overwrote = existed, runs = manifest.Runs.Count + (manifest.Runs.Any(r => r.RunId == _runId) ? 0 : 1) });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say($"I could not write the manifest {manifestPath.Replace('/', '\\')} ({ex.Message.Trim()}). The integration itself is not affected, but a later run will not know about it.");
        }
    }

    /// <summary>The manifest entry of this run: every file it created, replaced or modified, with its SHA-256 value
    /// unless the file holds a secret.</summary>
    private ManifestRun BuildManifestRun(string manifestPath)
    {
        var files = new List<ManifestFile>();
        // Sorted by normalized path, so the manifest order does not depend on the order of the
        // writes.
        foreach (var file in (_applied?.Applied ?? Array.Empty<AppliedFile>()).OrderBy(f => ChangeSet.NormalizeRelativePath(f.RelativePath), StringComparer.OrdinalIgnoreCase))
        {
            string key = ChangeSet.NormalizeRelativePath(file.RelativePath);
            // The manifest does not list itself.
            if (string.Equals(key, manifestPath, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!file.Created && !file.Replaced && file.Action != EditAction.Modify)
                continue; // existing and untouched: not this run's

            _fileInfo.TryGetValue(key, out var info);
            // A file with no recorded purpose counts as a kit file.
            var origin = info.Purpose is not null && info.Origin != EditOrigin.Kit ? "ai" : "kit";
            string creation = file.Replaced ? "replaced" : file.Created ? "created" : "modified";
            // Files holding the vendor code are recorded with an empty hash.
            string hash = _secretFiles.Contains(key) ? "" : file.NewSha256;
            files.Add(new ManifestFile(key.Replace('\\', '/'), hash, origin, creation));
        }

        // Only the file name and the batch name are stored; the full path is not.
        string batchPath = Choices.VendorCodeSource ?? "";
        return new ManifestRun
        {
            RunId = _runId,
            TimeUtc = _services.Clock.GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            AppVersion = AppVersion,
            GarrinoVersion = _garrino.Version ?? "",
            VendorCodeSource = Path.GetFileName(batchPath),
            VendorCodeBatch = IntegrationManifest.BatchNameOf(batchPath, Choices.VendorCodeIsSample),
            LibrarySuffix = _kit?.LibrarySuffix ?? "",
            Features = ManifestFeatures(),
            Files = files,
        };
    }

    /// <summary>The features recorded in the manifest run this integration writes; the tasks the user chose, the file id, the placement and the rest only where the question concerned the task.</summary>
    private List<ManifestFeature> ManifestFeatures()
    {
        var features = new List<ManifestFeature>();
        foreach (var (task, id) in new[] { (IntegrationTask.LicenseCheck, "LicenseCheck"), (IntegrationTask.EncryptDecrypt, "EncryptDecrypt"), (IntegrationTask.MemoryReadWrite, "MemoryReadWrite") })
        {
            if (!_parsed.Tasks.HasFlag(task))
                continue;
            // Session reuse applies to the encryption and memory tasks, never to the license
            // check.
            bool reuse = task != IntegrationTask.LicenseCheck && Choices.ReuseSession == true;
            features.Add(new ManifestFeature
            {
                Task = id,
                FeatureId = Choices.FeatureId,
                Placement = task == IntegrationTask.LicenseCheck ? PlacementText() : "",
                FailureBehaviour = Choices.Failure.ToString(),
                LogoutTiming = reuse ? "OwnedByExistingSession" : Choices.LogoutOf(task).ToString(),
                SessionReuse = task == IntegrationTask.LicenseCheck ? "NotApplicable" : reuse ? "ReuseExistingSession" : "SeparateLogin",
            });
        }
        return features;
    }

    /// <summary>The placement of the license check as the manifest records it.</summary>
    private string PlacementText() => Choices.Placement switch
    {
        PlacementChoice.Periodic => "Periodic: at startup and every " + (Choices.PeriodMinutes?.ToString(CultureInfo.InvariantCulture) ?? "?") + " minutes",
        PlacementChoice.BeforeOperations => "BeforeOperations: " + _prompts.Sanitize(Choices.OperationsText ?? ""),
        _ => "Startup",
    };

    /// <summary>Prepares the Sentinel GARRINO integration: needed files, project source and the exact data for the transfer. The vendor code is
    /// read here and reaches neither the AI nor the log.</summary>
    private void PrepareKit()
    {
        KitResult kit = GarrinoIntegrationKit.Prepare(_inspection, _garrino, new KitOptions
        {
            VendorCodeSource = Choices.VendorCodeSource,
            LibrarySuffix = Choices.LibrarySuffix,
            PreviousVendorCodeBatch = _inspection.EarlierIntegration?.LastVendorCodeBatch,
        });

        if (kit.VendorCode is not null)
        {
            // Registered before Succeeded is checked, so the value is redacted and scrubbed even
            // when the kit fails.
            Redactor.Register(kit.VendorCode.Reveal());
            _session.Scrubber.RegisterKnownValue(kit.VendorCode);
        }

        if (!kit.Succeeded)
        {
            Say("The integration kit could not prepare the Sentinel GARRINO files: " + string.Join(" ", kit.Errors)
                + " Nothing was sent to the AI and nothing was changed.");
            throw End(WorkflowState.Failed);
        }

        // The kit's edits are previewed on their own, so a kit that cannot be applied stops the
        // run before the AI is asked.
        PreviewResult preview = ChangePreview.Build(new ChangeSet(kit.Edits), SourceFolder, _garrino.Root);
        if (!preview.IsValid)
        {
            Say("The Sentinel GARRINO files cannot be added to your project: " + string.Join(" ", preview.Errors) + " Nothing was changed.");
            throw End(WorkflowState.Failed);
        }

        _kit = kit;
        string manifestPath = GarrinoIntegrationKit.ManifestRelativePath(_inspection);
        // Decides only whether the plan says "Update" or "Create".
        bool manifestExists = File.Exists(Path.Combine(SourceFolder, manifestPath.Replace('/', Path.DirectorySeparatorChar)));
        _planChanges = kit.ProjectChanges.Concat(new[]
        {
            (manifestExists ? "Update" : "Create") + " " + manifestPath.Replace('/', '\\') + ": a record of this integration (the features, and the files the run created or changed with their SHA-256 values; never the vendor code) that GARRINO Integration Assistant reads in a later run",
        }).ToList();

        // Cleared so that preparing again does not duplicate the warnings.
        _planWarnings.Clear();
        _planWarnings.AddRange(kit.Warnings);
        if (Choices.DemoVendorCodeWarning is { } demoWarning)
            _planWarnings.Add(demoWarning);

        if (kit.AlreadyPresent.Count > 0)
            Log("kit", new { alreadyPresent = kit.AlreadyPresent.Count, replaced = kit.Replaced });
    }

    /// <summary>The input for a prompt: the request, the answers, the inspection, the kit notes, the references and the given files.</summary>
    private PromptInput MakeInput(IReadOnlyList<PromptFile> files) => new()
    {
        Request = _requestText,
        Facts = PromptBuilder.DescribeRequest(_parsed),
        // Answers to questions that only steer this run are left out.
        Answers = _planner.Answered
            .Where(a => !TopicsNotSentToTheAi.Contains(a.Question.Topic))
            .Select(a => a.Question.Text + " -> " + a.Display)
            .ToList(),
        InspectionSummary = DescribeInspection(_inspection),
        Instructions = PromptInstructions.From(Choices, _parsed, _inspection, Today),
        EarlierCode = PromptInstructions.EarlierCode(_inspection),
        TestSetup = PromptInstructions.Tests(_inspection, Choices),
        KitNotes = _kit.AiIntegrationNotes,
        References = _references,
        Files = files,
        NewFileExtensions = PlanAssembler.NewFileExtensions(_inspection.Language!.Value),
    };

    /// <summary>What the AI may return: the project's files plus files of the kit and of this integration.</summary>
    private AiPlanContext MakeContext(IEnumerable<string> modifiable, IReadOnlyCollection<string> suppliedCitations)
    {
        GarrinoLanguageSupport support = _garrino.Languages[_inspection.Language!.Value];
        // Kit-owned paths and project files are reserved: the AI plan may not claim them.
        var reserved = _kit.OwnedPaths.Concat(_inspection.ProjectFiles).ToList();

        return new AiPlanContext
        {
            SourceRoot = SourceFolder,
            ModifiableFiles = modifiable.ToList(),
            NewFileExtensions = PlanAssembler.NewFileExtensions(_inspection.Language!.Value),
            ReservedPaths = reserved,
            SuppliedCitations = suppliedCitations,
            FallbackCitation = QuestionPlanner.MainSample(support, _inspection.Language!.Value),
        };
    }

    /// <summary>The integration plan: re-asked on an invalid answer, then shown with its preview. Nothing changes until the user approves.</summary>
    private async Task<PlanBundle> PlanAndApproveAsync()
    {
        Progress(WorkflowState.Planning, "Planning the change with the AI.");

        var prompt = _planPrompt; // the prompt the user confirmed
        var context = MakeContext(_sharedFiles.Select(f => f.RelativePath), prompt.Citations);
        var conversation = new List<AiMessage> { new(AiRole.User, prompt.UserMessage) };
        var files = _sharedFiles.Select(f => f.RelativePath).ToList();
        var sentItems = files.Concat(prompt.Citations).ToList();

        var call = new CallInfo("plan", files, sentItems, TransferPurpose.Plan);
        // fatal is true here, so an unusable plan ends the run. The repair round passes false and
        // gets null instead.
        var bundle = await RequestPlanAsync(prompt.SystemPrompt, conversation, context, _kit.Edits, _planChanges, call, true, _planWarnings).ConfigureAwait(false);

        bundle = await ReviewLoopAsync(bundle, PlanKind.Integration, async text =>
        {
            var more = _prompts.BuildChangeRequestMessage(text);
            if (!more.Ok)
            {
                Say(more.Problem);
                // In the integration review, a remark that cannot be turned into a message ends
                // the run; in the repair review it only ends the round.
                throw End(WorkflowState.Failed);
            }
            conversation.Add(new AiMessage(AiRole.User, more.UserMessage));
            return await RequestPlanAsync(prompt.SystemPrompt, conversation, context, _kit.Edits, _planChanges,
                new CallInfo("plan-changes", files, sentItems, TransferPurpose.ChangeRequest), true, _planWarnings).ConfigureAwait(false);
        }).ConfigureAwait(false);

        if (bundle is null)
        {
            Say("Understood. The plan was not approved, so nothing was changed.");
            throw End(WorkflowState.Cancelled);
        }

        _firstPlan = bundle.Plan;
        return bundle;
    }

    /// <summary>Sends the conversation, then asks again as long as the plan is invalid (a bounded number of times).</summary>
    private async Task<PlanBundle> RequestPlanAsync(string system, List<AiMessage> conversation, AiPlanContext context,
        IReadOnlyList<FileEdit> kitEdits, IReadOnlyList<string> baseChanges, CallInfo info, bool fatal,
        IReadOnlyList<string> baseWarnings = null)
    {
        baseWarnings ??= Array.Empty<string>();
        // The kit's own paths plus the build file. Preview errors on these are not sent back to
        // the AI.
        var kitPaths = new HashSet<string>(kitEdits.Select(e => ChangeSet.NormalizeRelativePath(e.RelativePath)).Concat(
            _inspection.BuildFile is { } b ? new[] { ChangeSet.NormalizeRelativePath(_inspection.BuildFile) } : Array.Empty<string>()),
            StringComparer.OrdinalIgnoreCase);

        // Up to two repair rounds: the model gets every problem in one answer and may correct it twice.
        for (int round = 0;; round++)
        {
            // The very first transfer is the one the receipt describes; a repair is named as its own transfer.
            var reply = await CallAiAsync(system, conversation,
                info with { Purpose = round == 0 ? info.Purpose : info.Purpose + "-repair" }).ConfigureAwait(false);
            // The conversation keeps the sanitized reply, while parsing uses the raw text.
            conversation.Add(new AiMessage(AiRole.Assistant, _prompts.Sanitize(reply.Text)));

            AiPlanParseResult parsed = AiPlanParser.Parse(reply.Text, context);
            var errors = new List<string>(parsed.Errors);
            PlanBundle bundle = null;

            if (parsed.IsValid)
            {
                // Kit edits and AI edits are combined before the preview, so conflicts between
                // them show up here.
                var (set, warnings) = PlanAssembler.Combine(kitEdits, parsed.Plan.Edits, _inspection);
                PreviewResult preview = ChangePreview.Build(set, SourceFolder, _garrino.Root);
                if (preview.IsValid)
                {
                    var allWarnings = baseWarnings.Concat(parsed.Warnings)
                        .Concat(parsed.Plan.ProjectNotes.Select(n => "Note: " + n))
                        .ToList();
                    bundle = new PlanBundle(parsed.Plan, set, preview, baseChanges.Concat(warnings).ToList(), allWarnings, reply.Text);
                }
                else
                {
                    // A problem with the integration's own additions is a bug, not a mistake the AI can fix in one more call.
                    var kitProblems = preview.Errors.Where(e => IsKitProblem(e, kitPaths)).ToList();
                    if (kitProblems.Count > 0)
                    {
                        Say("The change cannot be applied to your project: " + string.Join(" ", kitProblems)
                            + " Nothing was changed.");
                        throw End(WorkflowState.Failed);
                    }
                    errors.AddRange(preview.Errors);
                }
            }

            if (bundle is not null)
            {
                Log("plan", new { status = "proposed", round, summary = bundle.Plan.Summary, files = bundle.Preview.Files.Select(f => f.ToLogLine()).ToList(), bundle.Warnings });
                return bundle;
            }

            Log("plan", new { status = "rejected", round, errors });

            // round starts at 0, so with MaxRepairRounds at 2 there are at most three sends: the
            // first answer and two corrections.
            if (round >= MaxRepairRounds)
            {
                Say($"The AI could not give me a usable plan, even after {MaxRepairRounds} corrections. The last problems were: "
                    + string.Join(" ", errors.Take(5)) + " Nothing was changed.");
                if (fatal)
                    throw End(WorkflowState.Failed);
                return null;
            }

            Say($"The AI's answer had {Plural(errors.Count, "problem", "problems")}; I am asking it for a corrected answer (correction {round + 1} of {MaxRepairRounds}).");

            var repair = _prompts.BuildRepairMessage(errors);
            if (!repair.Ok)
            {
                Say(repair.Problem);
                if (fatal)
                    throw End(WorkflowState.Failed);
                return null;
            }
            conversation.Add(new AiMessage(AiRole.User, repair.UserMessage));
        }
    }

    /// <summary>True if the error is caused by the assistant's own additions (Sentinel GARRINO files), which the AI must
    /// not be asked about because it did not create them.</summary>
    private static bool IsKitProblem(string error, HashSet<string> kitPaths)
    {
        if (error.StartsWith("(source folder)", StringComparison.Ordinal))
            return true; // the source folder itself was deleted or moved: a problem of this run, not to be fixed by the AI
        int separator = error.IndexOf(": ", StringComparison.Ordinal);
        // Errors have the form "path: message". The part before the first ": " is checked against
        // the kit paths.
        return separator > 0 && kitPaths.Contains(ChangeSet.NormalizeRelativePath(error[..separator]));
    }

    /// <summary>Shows a proposed change to the vendor and, as long as the answer asks for a different one, sends the remark
    /// and shows the revision. <c>regenerate</c> sends the remark and returns the revised plan, or null to stop.</summary>
    private async Task<PlanBundle> ReviewLoopAsync(PlanBundle bundle, PlanKind kind, Func<string, Task<PlanBundle>> regenerate)
    {
        // The number of change requests for one plan is capped.
        const int maxChangesRequested = MaxChangeRounds;
        // The limit counts change requests, not revisions shown. Revision 1 is the first plan.
        int askedForChanges = 0;
        int revision = 1;

        for (;;)
        {
            _ct.ThrowIfCancellationRequested();

            Progress(WorkflowState.AwaitingApproval, kind == PlanKind.Integration ? "Please review the plan." : "Please review the fix.");
            // Compared with the plan shown just before, which may be of the other kind.
            PlanView view = MakePlanView(bundle, kind, revision, ChangedSinceLastPlan(bundle, kind, revision > 1));
            RememberShownPlan(bundle, kind);
            Log("plan", new { status = "review", kind = kind.ToString(), summary = view.Summary, files = bundle.Preview.Files.Select(f => f.ToLogLine()).ToList(), projectChanges = view.ProjectChanges, citations = view.Citations, verification = view.Verification, safetyStep = view.SafetyStep, warnings = view.Warnings });

            // A null decision counts as a rejection.
            PlanDecision decision = await _ui.ReviewPlanAsync(view, _ct).ConfigureAwait(false) ?? PlanDecision.Reject;
            Log("approval", new { kind = kind.ToString(), decision = decision.Kind.ToString(), text = decision.Text });

            switch (decision.Kind)
            {
                case PlanDecisionKind.Approve:
                    return bundle;

                // Checked before the remark, so once the limit is reached even an empty request
                // ends the review.
                case PlanDecisionKind.RequestChanges when askedForChanges >= maxChangesRequested:
                    // The cap is enforced here, not in the renderers.
                    Say($"I already revised the plan {maxChangesRequested} times, which is the limit for one run. The run stops here and nothing in your project was changed. Start a new request to try again.");
                    return null;

                case PlanDecisionKind.RequestChanges:
                    // An empty remark asks again without using up a change round.
                    if (string.IsNullOrWhiteSpace(decision.Text))
                    { Say("Please describe the changes you want, or approve or reject the plan."); break; }
                    askedForChanges++;
                    PlanBundle updated = await regenerate(decision.Text).ConfigureAwait(false);
                    if (updated is null)
                        return null;
                    bundle = updated;
                    revision++;
                    break;

                default:
                    return null;
            }
        }
    }

    /// <summary>A content hash per file of a plan, to mark which files a change request modified.</summary>
    private static Dictionary<string, string> PlanHashes(PlanBundle bundle) => bundle.Preview.Files.ToDictionary(
        f => ChangeSet.NormalizeRelativePath(f.RelativePath).Replace('\\', '/'),
        f => f.NewText is { } text ? PathSafety.Sha256Hex(Encoding.UTF8.GetBytes(text)) : f.Sha256 ?? "",
        StringComparer.OrdinalIgnoreCase);

    /// <summary>The files whose content differs from the last plan the user was shown. For a revision of the same kind,
    /// files the new plan dropped are marked too. An empty list when no plan was shown before.</summary>
    private IReadOnlyList<string> ChangedSinceLastPlan(PlanBundle bundle, PlanKind kind, bool isRevision)
    {
        if (_lastShownPlan is null)
            return Array.Empty<string>();

        var now = PlanHashes(bundle);
        // A file is marked when it is new or its hash differs.
        var changed = now.Where(p => !_lastShownPlan.TryGetValue(p.Key, out string before) || before != p.Value).Select(p => p.Key).ToList();
        // Dropped files are marked only against a plan of the same kind.
        if (isRevision && kind == _lastShownKind)
            changed.AddRange(_lastShownPlan.Keys.Where(k => !now.ContainsKey(k)));
        return changed.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void RememberShownPlan(PlanBundle bundle, PlanKind kind)
    {
        _lastShownPlan = PlanHashes(bundle);
        _lastShownKind = kind;
    }

    private PlanView MakePlanView(PlanBundle bundle, PlanKind kind, int revision = 1, IReadOnlyList<string> changed = null)
    {
        // Files holding the vendor code are shown without any text and without hashes.
        var files = bundle.Preview.Files.Select(f =>
            f.ContainsSecret
                ? f with { OldText = null, NewText = null, Sha256 = null, OldSha256 = null, Purpose = _prompts.Sanitize(f.Purpose) }
                : f with { Purpose = _prompts.Sanitize(f.Purpose) }).ToList();

        var citations = bundle.Set.Edits
            .SelectMany(e => e.Citations)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The build sentence is always appended, so the view names the check even when the plan
        // gives none.
        string verification = string.IsNullOrWhiteSpace(bundle.Plan.Verification)
            ? "After the change the project is built to check that it compiles."
            : bundle.Plan.Verification + " After the change the project is built to check that it compiles.";

        return new PlanView
        {
            Kind = kind,
            Summary = _prompts.Sanitize(bundle.Plan.Summary),
            Files = files,
            ProjectChanges = bundle.ProjectChanges,
            Citations = citations,
            Verification = _prompts.Sanitize(verification),
            SafetyStep = DescribeSafetyPlan(),
            Warnings = bundle.Warnings.Select(_prompts.Sanitize).ToList(),
            Revision = revision,
            RepairAttempt = kind == PlanKind.BuildFix ? _fixRoundsDone : 0,
            ChangedSinceLast = changed ?? System.Array.Empty<string>(),
            EffectSentence = EffectText
        };
    }

    private string DescribeSafetyPlan()
    {
        SafetyPlan safety = Choices.Safety;
        var steps = new List<string>();

        if (safety.Backup)
            steps.Add("a backup copy of your source code in " + safety.BackupRoot + " (checked after it is made)");
        if (safety.Commit)
        {
            var git = _inspection.Git;
            string branch = git.Branch is null or "HEAD" ? "a detached HEAD" : "branch " + git.Branch;
            steps.Add($"a snapshot commit on {branch} in {git.RepositoryRoot}{(safety.IncludeUncommittedChanges ? ", including your uncommitted changes" : "")}");
        }

        if (steps.Count == 0)
            return "No safety step is planned.";

        return "Before any file is changed I make " + string.Join(", then ", steps) + ".";
    }

    /// <summary>The sentence on what the answers affect, sanitized for display.</summary>
    private string EffectText => _prompts.Sanitize(Choices.EffectSentence());

    private TimeSpan ProgressInterval
    {
        get
        {
            // A zero or negative interval falls back to one second, since PeriodicTimer rejects
            // it.
            TimeSpan value = _services.ProgressInterval ?? DefaultProgressInterval;
            return value > TimeSpan.Zero ? value : DefaultProgressInterval;
        }
    }

    /// <summary>A progress report must not be able to stop the run: a fault in the interaction is recorded, not propagated.</summary>
    private void ReportProgress(ProgressDetail detail)
    {
        try { _ui.ReportProgress(detail); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log("progress", new { phase = detail.Phase.ToString(), error = "The user interface failed to take the progress: " + ex.GetType().Name });
        }
    }

    /// <summary>Reports progress at once and then at every interval until disposed, so no wait ever looks silent.</summary>
    private Ticker StartTicker(Func<TimeSpan, ProgressDetail> detail) => new(this, detail);

    /// <summary>Periodic reporter of running work: dispose stops the ticks and waits for the last one.</summary>
    private sealed class Ticker : IDisposable
    {
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _task;

        public Ticker(WorkflowRun run, Func<TimeSpan, ProgressDetail> detail)
        {
            var watch = Stopwatch.StartNew();
            // The first report is sent right away, before the timer starts.
            run.ReportProgress(detail(TimeSpan.Zero));
            TimeSpan interval = run.ProgressInterval;
            _task = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(interval);
                try
                {
                    while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
                        run.ReportProgress(detail(watch.Elapsed));
                }
                catch (OperationCanceledException) { }
            });
        }

        public void Dispose()
        {
            _stop.Cancel();
            // Waits at most five seconds for the last tick. A tick still running after that is
            // left to finish on its own.
            try { _task.Wait(TimeSpan.FromSeconds(5)); }
            catch (AggregateException) { }
            _stop.Dispose();
        }
    }

    // -------------------------------------------------------------- report

    private IntegrationReport BuildAndSaveReport(WorkflowState state, string summary = null)
    {
        var changed = (_applied?.Applied ?? Array.Empty<AppliedFile>()).Select(f =>
        {
            _fileInfo.TryGetValue(ChangeSet.NormalizeRelativePath(f.RelativePath), out var info);
            // A replaced file wins over created. "copied" is a file created without a Create or
            // Modify action.
            string action = f.Replaced ? "replaced"
                : f.Action == EditAction.Create ? "created"
                : f.Action == EditAction.Modify ? "modified"
                : f.Created ? "copied" : "already present";
            return new ReportedFile(
                ChangeSet.NormalizeRelativePath(f.RelativePath),
                action,
                info.Purpose is null ? "integration kit" : info.Origin == EditOrigin.Ai ? "AI model" : "integration kit",
                _prompts.Sanitize(info.Purpose ?? ""));
        }).ToList();

        // Kit files already identical on disk are not in _applied; they are listed here so the
        // report covers every kit file.
        foreach (var path in _kit?.AlreadyPresent ?? Array.Empty<string>())
        {
            string normalized = ChangeSet.NormalizeRelativePath(path);
            if (!changed.Any(c => c.Path.Equals(normalized, StringComparison.OrdinalIgnoreCase)))
                changed.Add(new ReportedFile(normalized, "already present", "integration kit", "Identical to what the kit would write; left as it is."));
        }

        var report = new IntegrationReport
        {
            Request = _requestText,
            Outcome = state,
            Summary = summary ?? ComposeSummary(state),
            ChangedFiles = changed,
            Citations = _citations.ToList(),
            SafetyDescription = DescribeSafetyResult(),
            // The backends used, in the order they were first used, with their request counts.
            Backends = _usage.Select(u => new BackendUsage(u.BackendId, u.DisplayName, u.Model, u.Requests)).ToList(),
            Build = DescribeBuild(),
            HowToTestWithKey = HowToTestWithKey(),
            HowToTestWithoutKey = HowToTestWithoutKey(),
            HowToUndo = HowToUndo(),
            SessionLogPath = _session.Log.Path,
            Warnings = _planWarnings.Select(_prompts.Sanitize).ToList(),
            VendorCodeInUse = DescribeVendorCodeInUse(),
            Notes = ReportNotes(),
            SessionChoices = SessionChoiceLines(),
            EffectSentence = EffectText
        };

        try
        {
            File.WriteAllText(Path.Combine(_session.Log.Folder, "report.md"), report.ToMarkdown(), new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say($"I could not save report.md in the session folder ({ex.Message.Trim()}).");
        }

        Log("report", new { state = state.ToString(), summary = report.Summary, changed, report.Citations, safetyStep = report.SafetyDescription, report.Backends, build = report.Build, reportFile = Path.Combine(_session.Log.Folder, "report.md") });

        return report;
    }

    /// <summary>The summary says what was done and what to check next, including the safe path when a repair failed.</summary>
    private string ComposeSummary(WorkflowState state)
    {
        var text = new StringBuilder();

        if (_firstPlan is not null)
            text.Append(_prompts.Sanitize(_firstPlan.Summary).Trim()).Append(' ');

        // The user's rollback reads as the whole outcome, not as a note added after a finished-sounding line.
        if (_rolledBack)
        {
            // A rollback ends the summary, because build results after it would describe files
            // that are no longer there.
            text.Append(_rollbackNote.Length > 0 ? _rollbackNote : "The integration was undone.");
            return text.ToString().Trim();
        }

        if (_fixRoundsDone > 0)
            text.Append($"The build needed {Plural(_fixRoundsDone, "fix round", "fix rounds")}. ");

        if (_lastBuild is null)
            text.Append("The project was not built.");
        else if (_lastBuild.Succeeded)
            text.Append("The project builds. ").Append(_lastBuild.Summary);
        else if (_lastBuild.Kind == BuildKind.NotAvailable)
            text.Append("The project could not be built on this computer, so please build it yourself to confirm. ").Append(_lastBuild.Summary);
        else
            text.Append("The build check failed and the files were kept as they are. ").Append(_lastBuild.Summary);

        return text.ToString().Trim();
    }

    private BuildReport DescribeBuild()
    {
        if (_lastBuild is null)
            return new BuildReport("not run", false, "The project was not built.", null, null);

        string kind = _lastBuild.Kind switch
        {
            BuildKind.FullBuild => "full build",
            BuildKind.PartialCheck => "partial check",
            _ => "not available",
        };

        TestSummary tests = _lastBuild.Tests;
        TestReport testReport = null;
        if (tests.HasInformation)
        {
            string outcome = tests.Outcome switch
            {
                TestOutcome.Passed => "passed",
                TestOutcome.SkippedNoKey => "passed, some skipped: no protection key attached",
                TestOutcome.Failed => "failed",
                _ => "not run",
            };
            testReport = new TestReport(outcome, tests.Describe(), tests.Passed, tests.Failed, tests.Skipped,
                tests.SkippedTests.Select(t => t.Reason.Length > 0 ? t.Name + ": " + t.Reason : t.Name).ToList());
        }

        // The command line of the last step stands for the whole build.
        return new BuildReport(kind, _lastBuild.Succeeded, _lastBuild.Summary, _lastBuild.Steps.LastOrDefault()?.CommandLine, testReport);
    }

    /// <summary>Which vendor code serves the finished project and where it came from, for a responsible who reads the report without the run.</summary>
    private string DescribeVendorCodeInUse()
    {
        string source = Choices.VendorCodeSource;
        if (string.IsNullOrEmpty(source))
            return "";

        string name = Path.GetFileName(source);
        string batch = IntegrationManifest.BatchNameOf(source, Choices.VendorCodeIsSample);
        string text = Choices.VendorCodeIsSample
            ? $"The vendor code of the Sentinel GARRINO samples (file {name}); it is a demo vendor code for testing."
            : $"{name} (batch {batch}){(QuestionPlanner.IsDemoVendorCode(source, false) ? ", the demo vendor code of Sentinel GARRINO" : "")}.";
        if (_kit is { VendorCodeFile: not null })
            text += " It is written to " + _kit.VendorCodeFile.Replace('/', '\\') + (_kit.VendorCodeChanged ? ", which held another vendor code before (replaced)." : ".");
        return text;
    }

    /// <summary>Earlier-integration and replaced-file notes the responsible person must hand over with the change.</summary>
    private List<string> ReportNotes()
    {
        var notes = new List<string>();
        EarlierIntegration earlier = _inspection.EarlierIntegration;
        if (earlier is { Exists: true })
        {
            int runs = earlier.Manifest?.Runs.Count ?? 0;
            notes.Add(runs > 0
                ? "This project had an earlier integration by GARRINO Integration Assistant (" + Plural(runs, "run", "runs") + " in the manifest before this one)."
                : "This project had code with the marker comments of GARRINO Integration Assistant from an earlier integration.");
        }
        if (_inspection.UnmanagedGarrinoUsage.Count > 0)
        {
            string places = string.Join(", ", _inspection.UnmanagedGarrinoUsage.Select(u => u.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Take(6));
            notes.Add(Choices.ReuseExistingGarrinoCode
                ? $"Sentinel GARRINO code that GARRINO Integration Assistant did not write ({places}) was reused and extended with your approval; it is marked as code not originally created by GARRINO Integration Assistant."
                : $"Sentinel GARRINO code that GARRINO Integration Assistant did not write ({places}) was left as it is; the new integration was added alongside it.");
        }
        if (_kit?.Replaced is { Count: > 0 })
            notes.Add("Files that differed from what the installed Sentinel GARRINO provides were replaced: " + string.Join(", ", _kit.Replaced.Select(p => p.Replace('/', '\\'))) + ".");
        return notes;
    }

    /// <summary>One line per Sentinel task: its login and when it logs out, or that it reuses the existing session.</summary>
    private List<string> SessionChoiceLines()
    {
        string Timing(LogoutTiming t) => t switch
        {
            LogoutTiming.RightAfterTheCheck => "right after the check",
            LogoutTiming.AfterEachProtectedOperation => "after each protected operation",
            _ => "at application exit",
        };

        var lines = new List<string>();
        if (_parsed.Tasks.HasFlag(IntegrationTask.LicenseCheck))
            lines.Add("License check: its own login; logout " + Timing(Choices.LogoutOf(IntegrationTask.LicenseCheck)) + ".");
        foreach (var (task, name) in new[] { (IntegrationTask.EncryptDecrypt, "Encryption and decryption"), (IntegrationTask.MemoryReadWrite, "Protection key memory") })
        {
            if (_parsed.Tasks.HasFlag(task))
                lines.Add(Choices.ReuseSession == true
                    ? name + ": reuses the logged-in session the project already has."
                    : name + ": its own login; logout " + Timing(Choices.LogoutOf(task)) + ".");
        }
        return lines;
    }

    private string DescribeSafetyResult()
    {
        var parts = new List<string>();
        if (_safety is not null)
            parts.Add(_safety.Description);
        if (_commitRecord is not null)
            parts.Add(_commitRecord.Description + (string.IsNullOrEmpty(_commitRecord.RepositoryRoot) ? "" : " in " + _commitRecord.RepositoryRoot));
        return parts.Count == 0 ? "No safety step was made (nothing was changed)." : string.Join("; ", parts) + ".";
    }

    private string HowToTestWithKey()
    {
        var text = new StringBuilder();
        string fromPlan = _firstPlan?.TestingWithKey;
        text.AppendLine(string.IsNullOrWhiteSpace(fromPlan)
            ? "Attach a Sentinel protection key that matches the vendor code you chose, then start your application. The license check should succeed."
            : _prompts.Sanitize(fromPlan).Trim());

        foreach (string note in _kit?.RuntimeNotes ?? Array.Empty<string>())
            text.Append("- ").AppendLine(note);

        return text.ToString().TrimEnd();
    }

    private string HowToTestWithoutKey()
    {
        var text = new StringBuilder();
        string fromPlan = _firstPlan?.TestingWithoutKey;
        if (!string.IsNullOrWhiteSpace(fromPlan))
            text.AppendLine(_prompts.Sanitize(fromPlan).Trim());
        else
            text.AppendLine("Start your application without a protection key (unplug it or use a computer without the license).");
        text.Append("You chose that the application should ").Append(Choices.FailureDescription)
            .Append(" when no valid license is found, so that is what you should see.");
        return text.ToString();
    }

    private string HowToUndo()
    {
        IReadOnlyList<AppliedFile> applied = _applied?.Applied ?? Array.Empty<AppliedFile>();
        // The same split as the rollback: modified or replaced files are restored, and created
        // files are listed for deletion.
        var changed = applied.Where(f => f.Action == EditAction.Modify || f.Replaced)
            .Select(f => ChangeSet.NormalizeRelativePath(f.RelativePath)).ToList();
        var created = applied.Where(f => f.Created).Select(f => ChangeSet.NormalizeRelativePath(f.RelativePath)).ToList();

        var lines = new List<string>();
        string createdHint = created.Count == 0 ? "" : " and delete the files the integration created (" + string.Join(", ", created) + ")";

        if (_safety is not null)
        {
            lines.Add($"In GARRINO Integration Assistant choose \"Roll back\", or copy the changed files back from {Path.Combine(_safety.BackupFolder ?? "", "files")} "
                + $"({(changed.Count == 0 ? "no file was modified" : string.Join(", ", changed))}){createdHint}.");
        }

        if (_commitRecord is { CommitHash: not null, RepositoryRoot: not null } commit)
        {
            // git restore takes paths relative to the repository root, which may lie above the
            // source folder. For example, root C:\repo, source C:\repo\app and file main.cs give
            // app/main.cs.
            var repoRelative = changed.Select(p => Path.GetRelativePath(commit.RepositoryRoot, Path.GetFullPath(Path.Combine(SourceFolder, p))).Replace('\\', '/')).ToList();
            lines.Add($"In {commit.RepositoryRoot} run: git restore --source={commit.CommitHash} -- {(repoRelative.Count == 0 ? "<no file was modified>" : string.Join(" ", repoRelative))}{createdHint}.");
        }

        if (lines.Count == 0)
            return "Nothing was changed, so there is nothing to undo.";

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Tells an interaction that observes it what can be undone now: the safety records, the applied files and
    /// whether the integration was rolled back. A failing observer is recorded and never fails the run.</summary>
    private void PublishRollbackState()
    {
        // Hosts that do not observe the rollback state receive nothing.
        if (_ui is not IRollbackStateObserver observer)
            return;

        try
        {
            SafetyRecord record = PrimaryRecord;
            // The backup record first; the commit record is handed over separately only after a
            // backup.
            observer.OnRollbackStateChanged(new RollbackState
            {
                SafetyRecord = record,
                CommitRecord = _safety is not null ? _commitRecord : null,
                ApplyResult = _applied,
                RolledBack = _rolledBack,
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log("rollback", new { error = "The observer of the rollback state failed: " + ex.GetType().Name });
        }
    }

    private sealed record ActiveBackend(string Id, string DisplayName, string Model, IAiProvider Provider);

    private sealed class UsageCount
    {
        public required string BackendId { get; init; }
        public required string DisplayName { get; init; }
        public required string Model { get; init; }
        public int Requests { get; set; }
    }

    /// <summary>What a transfer says about itself: the purpose and the content description.</summary>
    private sealed record CallInfo(string Purpose, IReadOnlyList<string> Files, IReadOnlyList<string> Items, TransferPurpose Kind);

    /// <summary>Stops the run early with a final state.</summary>
    private sealed class EndRunException : Exception
    {
        /// <summary>
        /// Carries the final state to ExecuteAsync, which finishes the run with it instead of
        /// treating it as an error.
        /// </summary>
        public EndRunException(WorkflowState state) : base($"The run ended in the state {state}") => State = state;
        public WorkflowState State { get; }
    }

    private sealed record PlanBundle(AiPlan Plan, ChangeSet Set, PreviewResult Preview, IReadOnlyList<string> ProjectChanges, IReadOnlyList<string> Warnings, string ReplyText);
}
