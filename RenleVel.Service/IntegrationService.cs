/*
 * Turns each tool call into one bounded step of an integration run. Start checks its input, then
 * under a lock marks dead runs, refuses overlapping folders, saves a RunRecord, registers a
 * RunSession and launches the workflow on a background task before waiting for its first step.
 * Answer, SubmitPlan, WaitForDecision and Cancel work only on sessions kept in this process, and
 * wait a limited time for the session's next step. Status, Report, OpenReport and Rollback read
 * the durable RunStore, swapping in a live session's record when one exists. Dispose cancels live
 * sessions, stops the review server and deletes any private settings copy.
 */
using System.Collections.Concurrent;
using RenleVel.Core.Ai;
using RenleVel.Core.Building;
using RenleVel.Core.Inspection;
using RenleVel.Core.Garrino;
using RenleVel.Core.Logging;
using RenleVel.Core.Safety;
using RenleVel.Core.Security;
using RenleVel.Core.Settings;
using RenleVel.Core.Workflow;

namespace RenleVel.Service;

/// <summary>
/// The service behind the two-step tools. Every method does one bounded thing and returns
/// one of these results; none of them lets the client wait for a person.
/// </summary>
public sealed class IntegrationService : IDisposable
{
    /// <summary>Up to four questions are asked a call.</summary>
    public const int QuestionBatchSize = 4;

    /// <summary>
    /// One tool call waits at most one hour for a decision; past it the step times out and
    /// the run keeps waiting to be resumed with another call.
    /// </summary>
    static readonly TimeSpan MaxDecisionWait = TimeSpan.FromHours(1);

    /// <summary>
    /// Holds the step and decision timeouts and optional replacements for collaborators; the
    /// constructor fills a default for each replacement left null.
    /// </summary>
    readonly ServiceOptions _options;
    readonly AppSettings _settings;
    /// <summary>
    /// Path of the temporary settings copy, set only when a backup root was given; Dispose deletes
    /// it.
    /// </summary>
    readonly string? _settingsCopy;
    readonly RunStore _store;
    readonly IGitClient _git;
    readonly IProcessRunner _runner;
    readonly Func<GarrinoInstallation> _garrinoLocator;
    readonly TimeProvider _clock;
    /// <summary>
    /// Tells whether the process that created a stored run still lives; a run with no session here
    /// and a dead owner counts as abandoned.
    /// </summary>
    readonly Func<RunRecord, bool> _ownerAlive;
    readonly ReviewServer _review;
    readonly IReviewOpener _opener;
    /// <summary>
    /// Sessions of runs started by this service instance, keyed by run id with case ignored, so ids
    /// differing only in letter case find the same session.
    /// </summary>
    readonly ConcurrentDictionary<string, RunSession> _sessions =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes Start's check, save and launch, so two concurrent starts on one folder cannot
    /// both pass the overlap check; Status takes it too around MarkInterruptedRuns.
    /// </summary>
    readonly object _startGate = new();

    /// <summary>
    /// The backup root is applied before any collaborator is built, so every part sees the same
    /// settings object.
    /// </summary>
    public IntegrationService(ServiceOptions? options = null)
    {
        _options = options ?? new ServiceOptions();
        _settings = _options.Settings ?? AppSettings.Load();
        // A non-null result here switches the service to a private settings copy with this backup
        // root.
        var backupRoot = EnvironmentValue.Clean(_options.BackupRoot);
        if (backupRoot != null)
        {
            // A private copy, so writing the confirmed setting goes nowhere near the user's
            // own settings file. Disposed with the service.
            _settings = WithBackupRoot(_settings, backupRoot, out _settingsCopy);
        }

        _store = new RunStore(_options.RunsRoot);
        _git = _options.Git ?? new GitCli();
        _runner = _options.ProcessRunner ?? new ProcessRunner();
        // The default locator reads _settings when called, so it sees the copy carrying the backup
        // root.
        _garrinoLocator = _options.GarrinoLocator ?? (() => GarrinoLocator.Locate(_settings));
        _clock = _options.Clock ?? TimeProvider.System;
        _ownerAlive = _options.OwnerAlive ?? RunStore.IsOwnerAlive;
        // One opener, picked from the options and the LDKA_REVIEW_OPENER environment value, serves
        // both the review server and OpenReport.
        _opener = ReviewOpeners.Resolve(_options, EnvironmentValue.Read("LDKA_REVIEW_OPENER"));
        _review = new ReviewServer(_options.ReviewPort, _opener, _clock);
    }

    /// <summary>The snapshot store, for callers that only need to look at it.</summary>
    public RunStore Store => _store;

    /// <summary>
    /// Starts a run and returns the first step; the client calls again for the rest.
    /// </summary>
    public async Task<StepResult> Start(string request, string folder, string? safety = null,
        CancellationToken ct = default)
    {
        // Input is checked before the lock; these refusals carry an empty run id because no run
        // exists yet.
        if (string.IsNullOrWhiteSpace(request))
            return Refused("", "A request is needed, for example: integrate a license check when the application starts.");
        var normalized = FolderPaths.Normalize(folder);
        if (normalized == null)
            return Refused("", "The folder of the source code is needed.");

        SafetyPreference? preference;
        // Trims and lowercases the choice: null, blank, "choose" or "choose_each_time" give
        // ChooseEachTime, "backup" gives Backup, "commit" or "git" give Commit, and anything else
        // is refused. For example " GIT " becomes "git" and maps to Commit. The record keeps the
        // raw text.
        switch (safety?.Trim().ToLowerInvariant())
        {
            case null or "" or "choose" or "choose_each_time":
                preference = SafetyPreference.ChooseEachTime;
                break;
            case "backup":
                preference = SafetyPreference.Backup;
                break;
            case "commit" or "git":
                preference = SafetyPreference.Commit;
                break;
            default:
                return Refused("", "The safety step must be \"backup\", \"commit\" or \"choose\".");
        }

        RunSession session;
        RunRecord record;
        // Marking, overlap check, save, registration and launch happen as one unit under the gate.
        lock (_startGate)
        {
            // Dead runs are marked interrupted first; the overlap check below also skips runs
            // whose owner is gone.
            MarkInterruptedRuns();
            var overlapping = FindOverlappingOpenRun(normalized);
            if (overlapping != null)
            {
                return Refused(overlapping.RunId,
                    $"A run is already open for this folder: {overlapping.RunId} (at step {overlapping.Step}). " +
                    "Finish it, cancel it with cancel, or roll it back first.",
                    openRunId: overlapping.RunId);
            }

            // An id the client could not invent; the open-run check above already keeps
            // two runs off one folder.
            var id = Guid.NewGuid().ToString("N");
            var now = DateTimeOffset.UtcNow;
            // The owner's process id and start time are stored with the record for the later
            // owner-alive check.
            using var owner = System.Diagnostics.Process.GetCurrentProcess();
            record = new RunRecord
            {
                RunId = id,
                Request = request,
                Folder = normalized,
                Safety = safety,
                State = RunState.Open,
                Step = "working",
                WorkflowState = WorkflowState.ResolvingProject.ToString(),
                CreatedUtc = now,
                UpdatedUtc = now,
                OwnerProcessId = owner.Id,
                OwnerStartUtc = owner.StartTime.ToUniversalTime(),
            };
            // If the record cannot be saved, nothing is registered or launched, so no half-started
            // run is left in memory.
            try { _store.Save(record); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Refused("", $"The run could not be recorded on disk, so it was not started: {e.Message}");
            }

            // One redactor is shared by the session's output scrubber, the build verifier and the
            // workflow services.
            var redactor = new SecretRedactor();
            session = new RunSession(record, _store, new OutputScrubber(redactor, new VendorCodeScrubber()), _review);
            _sessions[id] = session;
            // The session is registered while still under the gate and before the workflow is
            // launched.
            ApprovalGate.Register(session);

            LaunchWorkflow(session, redactor, request, normalized, preference.Value);
        }

        // Waiting happens outside the lock, so a slow first step does not block other starts or
        // status calls; 0 asks for the first step.
        return await NextAsync(session, 0, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the provider from the session, then the backend selection, build verifier and
    /// workflow services, and runs the workflow on the thread pool without awaiting it. Its end is
    /// reported only through session.Finish or FinishFaulted, so callers learn of it by waiting on
    /// the session.
    /// </summary>
    void LaunchWorkflow(RunSession session, SecretRedactor redactor, string request, string folder,
        SafetyPreference safety)
    {
        var provider = new ClaudeCodeRegistry(session.CreateProvider());
        var policy = ClaudeCodeBackend.CreatePolicy();
        var selection = new AiBackendSelection(provider, _settings, policy, _clock);
        // A failed lookup gives a null root, so the verifier is still built when no installation
        // is found.
        var garrinoRoot = SafeGarrinoRoot();
        var verifier = new BuildVerifier(_runner,
            new ToolLocator(_settings, _runner), redactor, garrinoRoot);
        var services = new WorkflowServices(_settings, provider, selection, policy, _garrinoLocator,
            new ProjectInspector(_git), _git, verifier, new RollbackService(_git),
            r => SessionLog.Create(_settings, r), _clock, new NoCredentials(), redactor,
            null, TimeSpan.FromHours(1));

        // Backend and model are fixed strings, and questions are batched by QuestionBatchSize,
        // four per call.
        var preferences = new RunPreferences
        {
            Safety = safety,
            SourceFolder = folder,
            BackendId = "claude-code",
            Model = "claude-code-session",
            QuestionBatchSize = QuestionBatchSize,
        };
        var workflow = new IntegrationWorkflow(services);
        // The session's token is passed, so the run can be stopped through the session; any
        // exception other than OutOfMemoryException becomes a faulted finish.
        _ = Task.Run(async () =>
        {
            try
            {
                var outcome = await workflow.RunAsync(request, preferences, session, session.Token)
                    .ConfigureAwait(false);
                session.Finish(outcome);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                session.FinishFaulted(e);
            }
        });
    }

    string? SafeGarrinoRoot()
    {
        // Any failure except OutOfMemoryException becomes null rather than stopping the launch.
        try { return _garrinoLocator().Root; }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }

    /// <summary>The vendor answers open questions and gives safety details, all here.</summary>
    public async Task<StepResult> Answer(string runId, IReadOnlyList<AnswerInput> answers,
        CancellationToken ct = default)
    {
        // Unknown, malformed or inactive ids return the refusal from ActiveSession.
        var session = ActiveSession(runId, out var problem);
        if (session == null) return problem!;
        // An accepted answer gives a Since mark after which the next step is awaited; a rejected
        // one is returned as is, without waiting.
        var taken = session.TryAnswer(answers);
        return taken.Accepted
            ? await NextAsync(session, taken.Since, ct).ConfigureAwait(false)
            : taken.Rejected!;
    }

    /// <summary>The vendor approves the shown plan or asks for a change.</summary>
    public async Task<StepResult> SubmitPlan(string runId, string text, CancellationToken ct = default)
    {
        var session = ActiveSession(runId, out var problem);
        if (session == null) return problem!;
        // Same flow as Answer: the session decides whether the plan text is taken at this step.
        var taken = session.TrySubmitPlan(text);
        return taken.Accepted
            ? await NextAsync(session, taken.Since, ct).ConfigureAwait(false)
            : taken.Rejected!;
    }

    /// <summary>Waits for the vendor's decision on a run, up to a bounded time.</summary>
    public async Task<StepResult> WaitForDecision(string runId, TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        var session = ActiveSession(runId, out var problem);
        if (session == null) return problem!;
        // The wait is clamped to zero through MaxDecisionWait: a two-hour request waits one hour,
        // a negative one does not wait.
        var limit = timeout ?? _options.DecisionTimeout;
        if (limit < TimeSpan.Zero) limit = TimeSpan.Zero;
        if (limit > MaxDecisionWait) limit = MaxDecisionWait;
        return await session.WaitForDecisionAsync(limit, ct).ConfigureAwait(false);
    }

    /// <summary>Opens a fresh tab for the waiting plan, including after the vendor closed it.</summary>
    public ReviewOpenInfo ReopenReview(string runId)
    {
        // Only live sessions can reopen a review; the store is not consulted here.
        if (string.IsNullOrWhiteSpace(runId) || !_sessions.TryGetValue(runId, out var session))
        {
            return new ReviewOpenInfo(runId ?? "", false, "The review page could not be opened.",
                "No active run with this id was found.");
        }

        // A null plan id means no plan waits for a decision at this moment.
        var planId = session.PendingPlanId;
        if (planId == null)
        {
            return new ReviewOpenInfo(runId, false, "The review page could not be opened.",
                "No plan waits for the vendor's decision now.");
        }

        var info = _review.Reopen(session, planId);
        // The outcome of the reopen is recorded on the session.
        session.SetReviewState(info);
        return info;
    }

    /// <summary>
    /// Opens a finished run's final report page in the vendor's browser again, for when its
    /// first automatic opening did not reach the vendor.
    /// </summary>
    public ReviewOpenInfo OpenReport(string runId)
    {
        // The stored record is loaded first, then replaced by a live session's record when one
        // exists.
        var record = string.IsNullOrWhiteSpace(runId) ? null : _store.Load(runId);
        if (record == null)
        {
            return new ReviewOpenInfo(runId ?? "", false, "The final report could not be opened.",
                "No run with this id was found.");
        }

        record = LiveOrStored(record);
        // An open run has no report page yet.
        if (record.IsOpen)
        {
            return new ReviewOpenInfo(record.RunId, false, "The final report could not be opened.",
                "The run is not finished yet, so there is no final report yet.");
        }

        // The page path is derived from ReportPath; no path or no file on disk ends in a refusal.
        var resultPath = ResultTableBuilder.ResultPagePathOf(record.ReportPath);
        if (resultPath is not { } report || !File.Exists(report))
        {
            return new ReviewOpenInfo(record.RunId, false, "The final report could not be opened.",
                "This run has no saved final report page " +
                "(it changed no file, or it ended before this version of the plugin).");
        }

        // The local file path is turned into a file URI for the opener.
        var target = new Uri(report).AbsoluteUri;
        var outcome = _opener.Open(target);
        return outcome.Opened
            ? new ReviewOpenInfo(record.RunId, true, "The final report opened in the vendor's browser.")
            : new ReviewOpenInfo(record.RunId, false, "The final report could not be opened.",
                outcome.Problem);
    }

    /// <summary>Stops a run and returns the step it stopped at.</summary>
    public async Task<StepResult> Cancel(string runId, CancellationToken ct = default)
    {
        var session = ActiveSession(runId, out var problem);
        if (session == null) return problem!;
        // After cancelling, waits up to 60 seconds for the run's next step, passing long.MaxValue
        // as the mark; if none comes, the current step is returned.
        session.Cancel();
        var next = await session.WaitNextAsync(long.MaxValue, TimeSpan.FromSeconds(60), ct)
            .ConfigureAwait(false);
        return next ?? session.Current();
    }

    async Task<StepResult> NextAsync(RunSession session, long since, CancellationToken ct)
    {
        // A null from the wait means the step timeout passed; it becomes a timed-out result naming
        // StepTimeout.
        var next = await session.WaitNextAsync(since, _options.StepTimeout, ct).ConfigureAwait(false);
        return next ?? session.TimedOut(_options.StepTimeout);
    }

    // -------------------------------------------------------------------- 'status'

    /// <summary>What happened to a run, straight from the durable snapshot.</summary>
    public StatusResult Status(string? runId = null)
    {
        // Taking the start gate keeps this marking from racing a start, and runs left by a dead
        // process show as interrupted.
        lock (_startGate) MarkInterruptedRuns();
        List<RunRecord> records;
        if (!string.IsNullOrWhiteSpace(runId))
        {
            // A given id yields zero or one record; an unknown id yields an empty list rather than
            // an error.
            records = new[] { _store.Load(runId!) }.Where(r => r != null).Select(r => r!).ToList();
        }
        else
        {
            // Open runs first: checking old history is not the point of this tool.
            records = _store.All().OrderByDescending(r => r.IsOpen).ThenByDescending(r => r.CreatedUtc).ToList();
        }

        // The result table rides along on a one-run check. A list of many runs stays
        // small and carries none.
        var withTable = !string.IsNullOrWhiteSpace(runId);
        return new StatusResult(records.Select(r => ToStatus(LiveOrStored(r), withTable)).ToList());
    }

    /// <summary>
    /// A live session's record is preferred because it carries state newer than the saved snapshot.
    /// </summary>
    RunRecord LiveOrStored(RunRecord stored)
    {
        return _sessions.TryGetValue(stored.RunId, out var session) ? session.Record : stored;
    }

    RunStatus ToStatus(RunRecord r, bool withTable)
    {
        // Rollback is offered only when the saved rollback state allows it and has not been used;
        // rolled back is true if either the record or that state says so.
        var rollback = _store.LoadRollbackState(r.RunId);
        var canRollback = rollback is { CanRollback: true, RolledBack: false };
        var rolledBack = r.RolledBack || (rollback?.RolledBack ?? false);
        var scrubber = Scrubber();
        return new RunStatus(r.RunId, r.Folder, r.State, r.Step, r.WorkflowState,
            r.CreatedUtc, r.UpdatedUtc, r.PlanId, r.FilesWritten, rolledBack, canRollback, r.ReportPath,
            scrubber.ScrubOrNull(r.Message))
        {
            ResultTable = r.IsOpen || !withTable
                ? null
                : ResultTableBuilder.Build(r.State, r.Message, r.Build, r.SafetyDescription,
                    r.ChangedFiles, r.ReportPath, rolledBack, canRollback, scrubber),
        };
    }

    // -------------------------------------------------------------------- 'report'

    /// <summary>Whatever the finished change produced.</summary>
    public ReportResult Report(string runId)
    {
        var record = string.IsNullOrWhiteSpace(runId) ? null : _store.Load(runId);
        if (record == null)
        {
            return new ReportResult(runId ?? "", RunState.Failed, null, null, null, Array.Empty<ChangedFileInfo>(), null,
                false, "No run with this id was found.");
        }
        record = LiveOrStored(record);

        var scrubber = Scrubber();
        // existence-only checks are fine: this is local disk, not a vendor directory tree
        var reportPath = record.ReportPath != null && File.Exists(record.ReportPath) ? record.ReportPath : null;
        string? problem = null;
        // An open run's message wins over a missing report.
        if (record.IsOpen) problem = "The run is not finished yet, so there is no report yet.";
        else if (reportPath == null) problem = "This run made no report (it changed no file).";

        var rollback = _store.LoadRollbackState(record.RunId);
        var rolledBack = record.RolledBack || (rollback?.RolledBack ?? false);
        // The summary is shown when present, else the message; free text is scrubbed before
        // leaving the service.
        return new ReportResult(record.RunId, record.State, reportPath,
            scrubber.ScrubOrNull(record.Summary ?? record.Message), record.Build,
            record.ChangedFiles, scrubber.ScrubOrNull(record.SafetyDescription), rolledBack, problem)
        {
            ResultTable = record.IsOpen ? null : ResultTableBuilder.Build(record.State, record.Message,
                record.Build, record.SafetyDescription, record.ChangedFiles, reportPath, rolledBack,
                rollback is { CanRollback: true, RolledBack: false }, scrubber),
        };
    }

    // -------------------------------------------------------------------- 'rollback'

    /// <summary>Puts the folder back the way it was, from the vendor's safety step.</summary>
    public async Task<RollbackOutcome> Rollback(string runId, bool deleteCreated,
        CancellationToken ct = default)
    {
        var record = string.IsNullOrWhiteSpace(runId) ? null : _store.Load(runId);
        if (record == null)
            return RollbackFailed(runId ?? "", "No run with this id was found.");

        // A live, unfinished session is rolled back only through the workflow itself, and only
        // while it waits at a build failure.
        if (_sessions.TryGetValue(record.RunId, out var session) && !session.IsFinished)
        {
            // A run that is still working or waiting must be cancelled first.
            if (session.PendingKind is not StepKind.BuildFailed)
            {
                return RollbackFailed(record.RunId,
                    $"The run is still working or waits at the step {session.Record.Step}. " +
                    "Cancel it with cancel first, then roll back.");
            }

            // The run waits at the unresolved build failure: roll back through the running
            // session. The vendor's choice travels on as the outcome's delete-created answer.
            session.SetDeleteCreatedOverride(deleteCreated);
            var taken = session.TryAnswer(new List<AnswerInput>
            {
                new("build-failed", "rollback", null),
            });
            var rolled = taken.Accepted
                ? await NextAsync(session, taken.Since, ct).ConfigureAwait(false)
                : taken.Rejected!;
            // Success comes from the session's last rollback state; no state counts as not rolled
            // back.
            var done = session.LastRollbackState?.RolledBack ?? false;
            // This path returns no file lists; the message comes from the step's outcome, else its
            // error, else a fixed text.
            return new RollbackOutcome(record.RunId, done,
                rolled.Outcome?.Message ?? rolled.Error ?? "The rollback was started.",
                Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
                Array.Empty<string>());
        }

        // Finished or inactive runs are rolled back from the saved rollback state.
        var state = _store.LoadRollbackState(record.RunId);
        if (state == null || !state.CanRollback)
            return RollbackFailed(record.RunId, "There is nothing to roll back: no safety step was made or no file was changed.");
        if (state.RolledBack)
            return new RollbackOutcome(record.RunId, true, "The integration was already rolled back.",
                Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
                Array.Empty<string>());

        // The rollback runs on the thread pool; the token only keeps the task from starting if
        // already cancelled.
        var result = await Task.Run(
            () => state.Rollback(new RollbackService(_git), deleteCreated), ct).ConfigureAwait(false);
        var scrubber = Scrubber();
        try
        {
            // The record is reloaded before saving, so newer fields on disk are kept; write
            // failures are ignored and the outcome still reports what the rollback did.
            _store.SaveRollbackState(record.RunId, state with { RolledBack = result.Succeeded });
            _store.Save((_store.Load(record.RunId) ?? record) with
            {
                RolledBack = result.Succeeded,
                UpdatedUtc = DateTimeOffset.UtcNow,
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // For example 3 restored, 1 deleted and 2 left with deleteCreated false reads: "The
        // integration is undone. 3 file(s) restored, 1 created file(s) deleted, 2 created file(s)
        // left in place as asked."
        var message = result.Succeeded
            ? $"The integration is undone. {result.Restored.Count} file(s) restored, " +
              $"{result.Deleted.Count} created file(s) deleted" +
              (result.LeftInPlace.Count > 0 && !deleteCreated
                  ? $", {result.LeftInPlace.Count} created file(s) left in place as asked." : ".")
            : "The integration could only be undone in part: " + string.Join(" ", result.Errors);
        // The message and every path list pass through the scrubber.
        return new RollbackOutcome(record.RunId, result.Succeeded, scrubber.Scrub(message),
            scrubber.Scrub(result.Restored), scrubber.Scrub(result.Deleted), scrubber.Scrub(result.DeletedDirectories),
            scrubber.Scrub(result.LeftInPlace), scrubber.Scrub(result.Errors));
    }

    /// <summary>
    /// The message also becomes the single entry of the errors list.
    /// </summary>
    static RollbackOutcome RollbackFailed(string runId, string message) =>
        new(runId, false, message, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
            Array.Empty<string>(), new[] { message });

    // -------------------------------------------------------------------- busy projects

    /// <summary>The one run this folder has open, if any, so another agent can find it.</summary>
    public OpenRunInfo? FindOpenRun(string projectFolder)
    {
        // Uses this service's owner-alive check to pick the folder's open run.
        return _store.FindOpenRun(projectFolder, _ownerAlive);
    }

    /// <summary>Finds an open run straight from a runs folder on disk.</summary>
    public static OpenRunInfo? FindOpenRun(string runsRoot, string projectFolder)
    {
        // Works without a service instance and passes null for the owner check.
        return new RunStore(runsRoot).FindOpenRun(projectFolder, null);
    }

    OpenRunInfo? FindOverlappingOpenRun(string folder)
    {
        // A folder under an open run's folder, or a folder containing one, would be
        // worked on twice at once; refuse it. Only runs that are still alive count.
        foreach (var other in _store.All())
        {
            // Overlap is checked both ways: with an open run on C:\src, a start on C:\src\app is
            // refused, and so is a start on C:\ .
            if (!other.IsOpen) continue;
            if (!FolderPaths.IsSameOrInside(other.Folder, folder) &&
                !FolderPaths.IsSameOrInside(folder, other.Folder)) continue;
            // A run with no session here and a dead owner does not block the folder.
            if (!_sessions.ContainsKey(other.RunId) && !_ownerAlive(other)) continue;
            return new OpenRunInfo(other.RunId, other.Folder, other.Step, other.FilesWritten, other.CreatedUtc);
        }
        return null;
    }

    /// <summary>
    /// Runs that were waiting in a process that has since died can never be resumed, so
    /// they are marked interrupted instead of showing "working" forever.
    /// </summary>
    void MarkInterruptedRuns()
    {
        // Only open runs without a session here and with a dead owner are rewritten as
        // interrupted; the message says whether rollback is possible. A failed save leaves the run
        // open on disk, to be tried again on the next call.
        foreach (var record in _store.All())
        {
            if (!record.IsOpen || _sessions.ContainsKey(record.RunId)) continue;
            if (_ownerAlive(record)) continue;
            try
            {
                _store.Save(record with
                {
                    State = RunState.Interrupted,
                    Step = "interrupted",
                    PlanId = null,
                    FinishedUtc = DateTimeOffset.UtcNow,
                    UpdatedUtc = DateTimeOffset.UtcNow,
                    Message = "The service stopped while this run was open. It cannot go on" +
                              (record.FilesWritten ? ", but it can be rolled back." : "; nothing was changed."),
                });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    RunSession? ActiveSession(string? runId, out StepResult? problem)
    {
        problem = null;
        // The id format is checked before any store lookup.
        if (string.IsNullOrWhiteSpace(runId) || !RunStore.IsValidId(runId))
        {
            problem = Refused(runId ?? "", "No run with this id was found.");
            return null;
        }
        if (_sessions.TryGetValue(runId, out var session)) return session;

        // A saved but inactive run gets a refusal carrying its state, and guidance that depends on
        // whether files were written.
        var record = _store.Load(runId);
        problem = record == null
            ? Refused(runId, "No run with this id was found.")
            : Refused(runId,
                $"The run is not active in this service process (state {record.State}, step {record.Step}); " +
                "the service was probably restarted. " +
                (record.FilesWritten
                    ? "Its files can still be rolled back with rollback."
                    : "Nothing was changed. Start a new run with start."),
                state: record.State);
        return null;
    }

    static StepResult Refused(string runId, string message, string? openRunId = null,
        RunState state = RunState.Failed)
    {
        // Every refusal is a Failed step whose outcome state defaults to failed; an open run id
        // switches the next action to pointing at that run.
        return new StepResult
        {
            RunId = runId,
            Step = StepKind.Failed,
            NextAction = openRunId != null
                ? "Tell the vendor which run is open for this folder. " +
                  "Continue that run, or cancel it with cancel."
                : Guidance.Next(StepKind.Failed),
            Error = message,
            Outcome = new OutcomeInfo(state.ToString().ToLowerInvariant(), message, null, null, null,
                null, Array.Empty<ChangedFileInfo>(), null, false, false, openRunId),
        };
    }

    static AppSettings WithBackupRoot(AppSettings settings, string backupRoot, out string copyPath)
    {
        // The copy's name is a temp-folder file with 12 hex characters of a new GUID.
        copyPath = Path.Combine(Path.GetTempPath(), "ldka-settings-" + Guid.NewGuid().ToString("N")[..12] + ".ini");
        // A missing or unreadable user settings file is not an error; the copy is then loaded from
        // whatever exists at copyPath.
        try { if (File.Exists(settings.Path)) File.Copy(settings.Path, copyPath, overwrite: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // The backup root is set only on the loaded copy, not on the user's file.
        var copy = AppSettings.Load(copyPath);
        copy.BackupRoot = backupRoot;
        return copy;
    }

    /// <summary>
    /// A fresh scrubber is built for each call.
    /// </summary>
    OutputScrubber Scrubber() => new(new SecretRedactor(), new VendorCodeScrubber());

    public void Dispose()
    {
        // Sessions are cancelled before the review server is disposed; a failed delete of the
        // settings copy is ignored.
        foreach (var session in _sessions.Values) session.Cancel();
        _review.Dispose();
        if (_settingsCopy != null)
        {
            try { File.Delete(_settingsCopy); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
