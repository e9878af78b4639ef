/*
 * Runs one integration run as a series of single pending steps. The workflow calls the interaction
 * methods, and most of them publish a Pending step with a fresh sequence number, then await that
 * step's answer task. Outside callers read steps through WaitNextAsync, WaitForDecisionAsync or
 * Current. They resolve a step through TryAnswer, TrySubmitPlan or TryDecide, which clear the
 * pending slot under the lock before completing the answer. Events and the disclosure gather
 * between reads and go out once, in the next StepResult built. Finish or FinishFaulted stores the
 * outcome, bumps the sequence and wakes every waiter, and from then on each result reports the
 * final step.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using RenleVel.Core.Ai;
using RenleVel.Core.Building;
using RenleVel.Core.Planning;
using RenleVel.Core.Safety;
using RenleVel.Core.Workflow;

namespace RenleVel.Service;

/// <summary>
/// One integration run, driven step by step: the run publishes one step at a time and waits
/// for the vendor's or the AI's answer. The outcome is saved with the run record.
/// </summary>
internal sealed partial class RunSession : IVendorInteraction, IRollbackStateObserver
{
    /// <summary>
    /// Largest diff, in characters, that the plan-review step carries for a kit file. Longer kit
    /// diffs are cut to this length and a note is appended. AI-written diffs are never cut here.
    /// </summary>
    internal const int MaxKitDiffChars = 40000;

    private readonly RunStore _store;
    private readonly OutputScrubber _scrub;
    /// <summary>
    /// Guards every mutable field below. Record saves in Update also run under it, so the store
    /// receives one record change at a time.
    /// </summary>
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Completed and replaced on each change by NotifyLocked. A waiter takes the current task under
    /// the lock and wakes on the next change. Continuations run asynchronously, so completing it
    /// inside the lock does not run waiter code there.
    /// </summary>
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // A step is handed over once. Calls that arrive later are told so.
    private Pending? _pending;
    /// <summary>
    /// Each published step takes ++_seq, and Finish or FinishFaulted adds one more. A caller passes
    /// the last number it saw to WaitNextAsync so that only newer steps come back.
    /// </summary>
    private long _seq;

    // What had to happen, written down in order. Delivered with the step they were collected in.
    private readonly List<(string Kind, string Text)> _events = new();
    /// <summary>
    /// Index of the first event not yet handed out. TakeEventsLocked advances it, and the event
    /// list itself never shrinks.
    /// </summary>
    private int _eventsDelivered;
    /// <summary>
    /// The latest disclosure, waiting to go out with the next result. A newer one replaces it
    /// before delivery, and TakeDisclosureLocked clears it once sent.
    /// </summary>
    private Disclosure? _disclosure;

    private WorkflowOutcome? _outcome;
    private OutcomeInfo? _outcomeInfo;
    /// <summary>
    /// The step kind every result reports once the run has ended, whether through Finish or
    /// FinishFaulted.
    /// </summary>
    private StepKind _finalKind;
    private RunRecord _record;
    private RollbackState? _rollbackState;
    /// <summary>
    /// When set, ConfirmDeleteCreatedFilesAsync returns this value and publishes no step.
    /// </summary>
    private bool? _deleteCreatedOverride;
    /// <summary>
    /// Counts AI sends. The count goes into the plan request and into the reply id, so the third
    /// send is round 3 with an id ending in -3.
    /// </summary>
    private int _round;
    /// <summary>
    /// Raised for each review, so two reviews of identical plans still get different plan ids.
    /// </summary>
    private int _planSerial;
    /// <summary>
    /// The previous send's system prompt and messages. The next send compares against them to leave
    /// out what the caller has already been shown.
    /// </summary>
    private string? _lastSystem;
    private IReadOnlyList<AiMessage>? _lastMessages;
    private readonly ReviewServer? _review;
    /// <summary>
    /// Review page state that goes into the plan-review step and its next action. ReviewPlanAsync
    /// resets it for each review and clears it afterwards.
    /// </summary>
    private bool _reviewOpened;
    private string? _reviewProblem;
    private string _reviewDescription = "";

    public RunSession(RunRecord record, RunStore store, OutputScrubber scrubber,
        ReviewServer? review = null)
    {
        _review = review;
        _record = record;
        _store = store;
        _scrub = scrubber;
        // Copied once from the record, so the id stays fixed while _record is replaced by updates.
        RunId = record.RunId;
    }

    public string RunId { get; }
    public CancellationToken Token => _cts.Token;

    public bool IsFinished
    {
        // True once Finish or FinishFaulted has stored an outcome.
        get { lock (_gate) return _outcome is not null; }
    }

    public RunRecord Record
    {
        get { lock (_gate) return _record; }
    }

    /// <summary>What a later rollback needs. Empty until the run has one.</summary>
    public RollbackState? LastRollbackState
    {
        get { lock (_gate) return _rollbackState; }
    }

    /// <summary>The vendor's choice, if one was asked for and taken, for a run that asks nobody.</summary>
    public void SetDeleteCreatedOverride(bool deleteCreated)
    {
        lock (_gate) _deleteCreatedOverride = deleteCreated;
    }

    /// <summary>Cancels the run; a token source already disposed is left as it is.</summary>
    public void Cancel()
    {
        try { _cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>What the run is waiting for now; <c>null</c> while it works.</summary>
    public StepKind? PendingKind
    {
        get { lock (_gate) return _pending?.Kind; }
    }

    /// <summary>The AI of this run; its sends show up as plan-request steps.</summary>
    public ClaudeCodeProvider CreateProvider() => new(SendToClaudeAsync);

    /// <summary>Saving the record must not bring the run down: a failed save is skipped and the
    /// next save writes the record again.</summary>
    private void Update(Func<RunRecord, RunRecord> change)
    {
        // The change is applied and saved under the lock. If the save fails, the in-memory record
        // still holds the change, and the next Update saves it again.
        lock (_gate)
        {
            // UpdatedUtc is applied after the change, so it overrides whatever value the change
            // set.
            _record = change(_record) with { UpdatedUtc = DateTimeOffset.UtcNow };
            try { _store.Save(_record); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The snake_case name of a step kind.</summary>
    private static string StepName(StepKind kind) =>
        JsonNamingPolicy.SnakeCaseLower.ConvertName(kind.ToString());

    /// <summary>
    /// Must be called with _gate held. The new task is in place before the old one completes, so a
    /// woken waiter that reads _changed again waits on the fresh task rather than on the completed
    /// one, which would spin its loop.
    /// </summary>
    private void NotifyLocked()
    {
        var old = _changed;
        _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        old.TrySetResult();
    }

    private void AddEvent(string kind, string text)
    {
        lock (_gate) _events.Add((kind, text));
    }

    /// <summary>
    /// Publishes one step and waits until it is answered or the run is cancelled.
    /// <paramref name="afterPublish"/> runs after the step is recorded and before waiting
    /// callers are woken.
    /// </summary>
    private async Task<object> PublishAsync(Pending step, CancellationToken ct, Action? afterPublish = null)
    {
        lock (_gate)
        {
            // Seq is set before the step takes the slot, both under the lock, so no reader sees
            // the step without its number.
            step.Seq = ++_seq;
            _pending = step;
        }
        // The saved record shows the snake_case step name; for example, PlanReview becomes
        // plan_review.
        Update(r => r with { Step = StepName(step.Kind), PlanId = step.PlanId });
        // Runs before waiters are woken. ReviewPlanAsync uses it to open the review page, so the
        // first result a waiter builds already carries that page's state.
        afterPublish?.Invoke();
        lock (_gate) NotifyLocked();
        // Cancelling ct cancels the answer task, so the await below throws an
        // OperationCanceledException. The registration is disposed when the method leaves.
        using var _ = ct.Register(() => step.Answer.TrySetCanceled(ct));
        try
        {
            return await step.Answer.Task.ConfigureAwait(false);
        }
        finally
        {
            // The answer methods have usually cleared the slot already. The reference check leaves
            // any other step that has taken the slot in place.
            lock (_gate)
            {
                if (ReferenceEquals(_pending, step)) _pending = null;
            }
            // Until the next step is published the run is working.
            Update(r => r with { Step = "working", PlanId = null });
        }
    }

    /// <summary>
    /// Waits until the run has something after <paramref name="since"/>: the next step or the
    /// end of the run. <c>null</c> when the <paramref name="timeout"/> ran out before anything
    /// was ready.
    /// </summary>
    public async Task<StepResult?> WaitNextAsync(long since, TimeSpan timeout, CancellationToken ct)
    {
        // One deadline covers the whole loop. A wake that brings nothing newer (for example, a
        // step answered before this waiter looked) only waits out the time left: with 30 s and a
        // wake after 10 s, the next wait gets 20 s.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            Task changed;
            lock (_gate)
            {
                // A finished run returns its final result whatever since is.
                if (_outcome is not null) return BuildLocked(null, null);
                // With since 4, a pending step with Seq 5 is returned. A pending step with Seq 4
                // has been seen already, so the wait goes on.
                if (_pending is { } p && p.Seq > since) return BuildLocked(p, null);
                // The task is taken under the lock, so a change made after unlocking still
                // completes the task this waiter holds.
                changed = _changed.Task;
            }
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return null;
            try
            {
                // Cancelling ct surfaces to the caller as an OperationCanceledException; only the
                // timeout is turned into null.
                await changed.WaitAsync(left, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // Our timeout ran out, not the wait of an outer caller.
                return null;
            }
        }
    }

    /// <summary>
    /// Waits for the vendor's decision on the plan under review, or for the run's next step.
    /// Any other waiting step and a finished run come back at once.
    /// </summary>
    public async Task<StepResult> WaitForDecisionAsync(TimeSpan timeout, CancellationToken ct)
    {
        long since;
        lock (_gate)
        {
            // Returns at once when the run has finished or when a pending step of another kind
            // waits. Only a pending plan review, or no step, leads to waiting.
            if (_outcome is not null || _pending is { } p && p.Kind != StepKind.PlanReview)
                return BuildLocked(_pending);
            // Waiting after the review's own Seq ignores that review and returns on the next step
            // or the end. If the review has Seq 7, the wait returns on Seq 8 or on the finish.
            // With nothing pending, the last number handed out is used.
            since = _pending?.Seq ?? _seq;
        }
        // On timeout, TimedOut reports a still-pending review as waiting for the vendor, with the
        // time waited.
        return await WaitNextAsync(since, timeout, ct).ConfigureAwait(false) ?? TimedOut(timeout);
    }

    /// <summary>Where the work of the service stands now, for the call that only asks after a result.</summary>
    public long CurrentSeq
    {
        get { lock (_gate) return _seq; }
    }

    /// <summary>
    /// Hands the vendor's answer to the waiting questions, build-failure or delete step. An
    /// answer that misses something changes nothing; the rejection says what is wanted.
    /// </summary>
    public Taken TryAnswer(IReadOnlyList<AnswerInput> answers)
    {
        // A null list counts as empty, so every question of a Questions step is reported missing.
        answers ??= [];
        Pending p;
        object result;
        lock (_gate)
        {
            // Each rejection carries the current _seq and a StepResult. Passing false for
            // includePayload leaves the step's data out of that result; events still go out with
            // it.
            if (_outcome is not null)
                return new Taken(false, _seq,
                    BuildLocked(null, "The run is finished; there is nothing to answer.", false));
            if (_pending is null)
                return new Taken(false, _seq, BuildLocked(null,
                    "No question waits for an answer now: the service is working. Wait for the next step.", false));
            p = _pending;

            switch (p.Kind)
            {
                case StepKind.Questions:
                    // Each question needs an answer whose id matches exactly. Extra answers are
                    // ignored, and when an id repeats, the first matching answer wins.
                    var qs = (IReadOnlyList<Question>)p.Data!;
                    var kept = new List<Answer>();
                    var missing = new List<string>();
                    foreach (var q in qs)
                    {
                        var given = answers.FirstOrDefault(a => string.Equals(a?.QuestionId, q.Id, StringComparison.Ordinal));
                        if (given is null)
                        {
                            missing.Add(q.Id);
                        }
                        else if (given.UseDefault)
                        {
                            // A default asked for where none exists rejects the whole answer at
                            // once, before missing answers are reported. The step stays pending.
                            if (q.DefaultOptionId is null)
                                return new Taken(false, _seq, BuildLocked(p,
                                    $"The question '{q.Id}' has no suggested answer; the vendor has to give one."));
                            kept.Add(new Answer(q.Id, q.DefaultOptionId, null));
                        }
                        else
                            kept.Add(new Answer(q.Id, given.OptionId, given.FreeText));
                    }
                    // For questions a, b and c with only a answered, the rejection names "b, c"
                    // and the step keeps waiting.
                    if (missing.Count > 0)
                        return new Taken(false, _seq, BuildLocked(p,
                            "No answer was given for: " + string.Join(", ", missing)
                            + ". Ask the vendor and answer every question."));
                    result = kept;
                    break;

                case StepKind.BuildFailed:
                    // Only the answer with id build-failed counts. A missing or unparsed option
                    // makes ParseBuildChoice return null, and the rejection lists the accepted
                    // words.
                    var choice = Guidance.ParseBuildChoice(answers.FirstOrDefault(a => a?.QuestionId == "build-failed")?.OptionId);
                    if (choice is null)
                        return new Taken(false, _seq,
                            BuildLocked(p, "Answer the question 'build-failed' with one of: fix, build_again, rollback, keep."));
                    result = choice.Value;
                    break;

                case StepKind.ConfirmDelete:
                    var yes = Guidance.ParseYesNo(answers.FirstOrDefault(a => a?.QuestionId == "confirm-delete")?.OptionId);
                    if (yes is null)
                        return new Taken(false, _seq,
                            BuildLocked(p, "Answer the question 'confirm-delete' with yes or no."));
                    result = yes.Value;
                    break;

                // A plan-needed step is resolved through TrySubmitPlan. A plan-review step falls
                // to the default branch, because only TryDecide resolves it.
                case StepKind.PlanNeeded:
                    return new Taken(false, _seq,
                        BuildLocked(p, "The service waits for a plan: call submit_plan with the plan JSON.", false));

                default:
                    return new Taken(false, _seq,
                        BuildLocked(p, "Only the vendor can decide about the plan. Call wait_for_decision.", false));
            }
            // The slot is cleared inside the lock, so a second answer arriving at the same time
            // finds no step and is rejected. The answer task completes after unlocking.
            _pending = null;
        }
        // The note is recorded before the answer completes, so it sits ahead of anything the
        // resumed workflow records.
        AddEvent("note", "The vendor's answer was passed on.");
        p.Answer.TrySetResult(result);
        // Since is the answered step's number, so the caller can wait for whatever follows it.
        return new Taken(true, p.Seq, null);
    }

    /// <summary>Hands the AI's plan text to the run that waits for it.</summary>
    public Taken TrySubmitPlan(string text)
    {
        Pending p;
        lock (_gate)
        {
            if (_outcome is not null)
                return new Taken(false, _seq, BuildLocked(null, "The run is finished; no plan is needed.", false));
            // Only a pending plan-needed step accepts plan text. Any other state names what the
            // service is doing instead.
            if (_pending is not { Kind: StepKind.PlanNeeded } pending)
                return new Taken(false, _seq, BuildLocked(_pending, _pending is null
                    ? "The service does not wait for a plan now. Wait for the next step."
                    : "The service does not wait for a plan; the current step is " + StepName(_pending.Kind) + ".", false));
            // Blank text is rejected and the step keeps waiting. The text is not parsed here; the
            // run gets it as it is.
            if (string.IsNullOrWhiteSpace(text))
                return new Taken(false, _seq, BuildLocked(pending, "The plan text is empty. Submit the plan as one JSON object.", false));
            p = pending;
            _pending = null;
        }
        p.Answer.TrySetResult(text);
        return new Taken(true, p.Seq, null);
    }

    /// <summary>Decides a waiting plan: the decision goes to the run.</summary>
    internal DecisionResult TryDecide(string planId, PlanDecision decision)
    {
        Pending p;
        lock (_gate)
        {
            // No pending review returns NoPlanPending. An id that differs returns StalePlan, so a
            // decision made on an older review page cannot decide a newer plan.
            if (_pending is not { Kind: StepKind.PlanReview } pending) return DecisionResult.NoPlanPending;
            if (!string.Equals(pending.PlanId, planId, StringComparison.Ordinal)) return DecisionResult.StalePlan;
            p = pending;
            _pending = null;
            // Any decision kind other than Approve or Reject is noted as a change request.
            _events.Add(("note", decision.Kind switch
            {
                PlanDecisionKind.Approve => "The vendor approved the plan.",
                PlanDecisionKind.Reject => "The vendor rejected the plan.",
                _ => "The vendor asked for changes to the plan."
            }));
        }
        p.Answer.TrySetResult(decision);
        return DecisionResult.Accepted;
    }

    /// <summary>The plan a run waits on, for building the review page - or null.</summary>
    internal PlanView? PendingPlanView(out string? planId)
    {
        lock (_gate)
        {
            if (_pending is { Kind: StepKind.PlanReview } p)
            {
                // Review steps carry a tuple of the plan view and its id, set in ReviewPlanAsync.
                var (plan, id) = ((PlanView, string))p.Data!;
                planId = id;
                return plan;
            }
        }
        planId = null;
        return null;
    }

    /// <summary>
    /// Publishes the AI request as a plan-needed step and waits for the plan text. The step
    /// carries the round, how many earlier messages were already shown, and whether the
    /// system prompt is unchanged since the last send.
    /// </summary>
    private async Task<AiReply> SendToClaudeAsync(AiRequest request, CancellationToken ct)
    {
        // If the last send had 3 messages and this one has 5, with the first 3 texts unchanged,
        // shown becomes 4. That covers the three earlier messages plus the reply that followed
        // them, so only the fifth is listed. With 4 or fewer messages, shown stays 0 and every
        // message is listed. Only texts are compared, not roles.
        _round++;
        var shown = 0;
        if (_lastMessages is not null && request.Messages.Count > _lastMessages.Count + 1
            && _lastMessages.Select((m, i) => request.Messages[i].Text == m.Text).All(same => same))
            shown = _lastMessages.Count + 1;
        // True only when the prompt equals the previous send's prompt. The first send always lists
        // the full prompt.
        var systemSent = _lastSystem is not null && string.Equals(_lastSystem, request.SystemPrompt, StringComparison.Ordinal);
        _lastSystem = request.SystemPrompt;
        _lastMessages = request.Messages.ToList();
        var step = new Pending { Kind = StepKind.PlanNeeded, Data = (request, _round, shown, systemSent) };
        var text = (string)await PublishAsync(step, ct).ConfigureAwait(false);
        // The reply text is whatever TrySubmitPlan received. The stop reason is fixed, usage is
        // unknown, and the id comes from the round.
        return new AiReply(text, "end_turn", new AiUsage(null, null), request.Model, "claude-code-" + _round);
    }

    public void Progress(WorkflowState state, string message)
    {
        // Records the message as an event and saves the workflow state's name in the record.
        AddEvent("progress", message);
        Update(r => r with { WorkflowState = state.ToString() });
    }

    /// <summary>A sentence the service writes down as it goes, delivered as a "say" event.</summary>
    public void Say(string message) => AddEvent("say", message);

    public async Task<IReadOnlyList<Answer>> AskAsync(IReadOnlyList<Question> questions, CancellationToken ct)
    {
        // The questions are copied into a new list held by the step, which TryAnswer and
        // BuildLocked read back.
        var step = new Pending { Kind = StepKind.Questions, Data = questions.ToList() };
        return (IReadOnlyList<Answer>)await PublishAsync(step, ct).ConfigureAwait(false);
    }

    public Task<bool> ConfirmDisclosureAsync(Disclosure disclosure, CancellationToken ct)
    {
        // Nothing waits for consent here: the disclosure is stored for the next result, replacing
        // one not yet sent, and the method always returns true.
        lock (_gate)
        {
            _disclosure = disclosure;
            _events.Add(("note", "What goes to the AI was listed; it goes to Claude Code, which is this conversation."));
        }
        return Task.FromResult(true);
    }

    public async Task<PlanDecision> ReviewPlanAsync(PlanView plan, CancellationToken ct)
    {
        string planId;
        // The serial is raised and the id computed under the lock, so each review gets its own
        // serial.
        lock (_gate) planId = ComputePlanId(plan, ++_planSerial);
        string? problem = null;
        // Registration can fail and report a problem. Without a review server, a fixed problem
        // text is used instead.
        var opened = _review is not null && _review.Register(this, planId, out problem);
        if (_review is null) problem = "The review page is not available in this service.";
        lock (_gate)
        {
            // Defaults to the could-not-open text. When the page opens, SetReviewState overwrites
            // this during publishing.
            _reviewOpened = false;
            _reviewDescription = "The review page could not be opened.";
            _reviewProblem = opened ? null : problem;
        }
        var step = new Pending { Kind = StepKind.PlanReview, Data = (plan, planId), PlanId = planId };
        try
        {
            // Open is only called when registration succeeded. It runs through afterPublish: after
            // the step is recorded, before waiters wake.
            return (PlanDecision)await PublishAsync(step, ct,
                opened ? () => SetReviewState(_review!.Open(this, planId)) : null).ConfigureAwait(false);
        }
        finally
        {
            // Runs on a decision, on cancellation and on error alike. It revokes the page and
            // clears the review state, so later steps carry none.
            _review?.Revoke(RunId, planId);
            lock (_gate)
            {
                _reviewOpened = false;
                _reviewDescription = "";
                _reviewProblem = null;
            }
        }
    }

    /// <summary>The id of the plan a run waits on - or null.</summary>
    internal string? PendingPlanId
    {
        get { lock (_gate) return _pending is { Kind: StepKind.PlanReview } p ? p.PlanId : null; }
    }

    internal void SetReviewState(ReviewOpenInfo info)
    {
        lock (_gate)
        {
            _reviewOpened = info.Opened;
            _reviewDescription = info.Description;
            _reviewProblem = info.Problem;
        }
    }

    /// <summary>
    /// Every text this class hands out passes through the same scrubber, so a secret registered
    /// here applies to all later results, pages and events.
    /// </summary>
    internal void RegisterSecret(string secret) => _scrub.RegisterSecret(secret);

    internal string Scrub(string text) => _scrub.Scrub(text);

    /// <summary>
    /// The details the status page renders; the current step is in there too while the run
    /// has not finished.
    /// </summary>
    internal StatusPageModel StatusModel()
    {
        // The pending kind and plan id are only given while no outcome info exists.
        lock (_gate)
            return new(RunId, _scrub.Scrub(_record.Folder),
                _outcomeInfo is null ? _pending?.Kind : null,
                _outcomeInfo is null ? _pending?.PlanId : null,
                _record.SafetyDone, _record.FilesWritten, _outcomeInfo);
    }

    /// <summary>The review page model for a live plan, or null when that plan is no longer pending.</summary>
    internal ReviewPageModel? ReviewModel(string planId, string token)
    {
        lock (_gate)
        {
            // Returns null when no review waits or its id differs, so a link to an older plan
            // yields no page model.
            if (_pending is not { Kind: StepKind.PlanReview } p
                || !string.Equals(p.PlanId, planId, StringComparison.Ordinal))
                return null;
            var (view, id) = ((PlanView, string))p.Data!;
            // ReplacesExisting takes precedence and gives "replaced". Otherwise a Modify gives
            // "modified" and anything else "created". Files with a secret show a fixed placeholder
            // instead of their diff, and paths use forward slashes before scrubbing.
            var files = view.Files.Select(f => new ReviewFile(_scrub.Scrub(f.RelativePath.Replace('\\', '/')),
                f.ReplacesExisting ? "replaced" : f.Action == EditAction.Modify ? "modified" : "created",
                f.Origin == EditOrigin.Ai ? "ai" : "kit",
                _scrub.Scrub(f.Purpose),
                f.ContainsSecret ? "(generated locally from the vendor code source; content not shown)" : _scrub.Scrub(f.Diff),
                f.ContainsSecret)).ToList();
            // The page gets every diff whole, unlike the step payload, which cuts long kit diffs.
            return new ReviewPageModel(RunId, id, token, _scrub.Scrub(_record.Folder), _scrub.Scrub(_record.Request),
                view.Revision, view.Kind == PlanKind.BuildFix ? "build_fix" : "integration",
                _scrub.Scrub(view.Summary), _scrub.Scrub(view.Warnings), _scrub.Scrub(view.ProjectChanges),
                _scrub.Scrub(view.SafetyStep), _scrub.Scrub(view.Verification), files);
        }
    }

    private string ComputePlanId(PlanView plan, int serial)
    {
        // The id covers the run, plan kind, revision, repair attempt, serial and summary. For each
        // file it adds the path, action, a content hash and the diff. The content hash is the
        // SHA-256 of NewText, else the file's Sha256, else empty. Because the serial is included,
        // a resubmitted identical plan still gets a new id.
        var text = new StringBuilder();
        text.Append(RunId).Append('|').Append(plan.Kind).Append('|').Append(plan.Revision)
            .Append('|').Append(plan.RepairAttempt).Append('|').Append(serial).Append('|').Append(plan.Summary);
        foreach (var f in plan.Files)
        {
            text.Append('\n').Append(f.RelativePath).Append('|').Append(f.Action).Append('|')
                .Append(f.NewText is { } nt ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes(nt))) : f.Sha256 ?? "").Append('|').Append(f.Diff);
        }
        // Keeps the first 32 hex characters (128 of the 256 hash bits), lower-cased.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())))[..32].ToLowerInvariant();
    }

    public Task<BackendErrorChoice> OnBackendErrorAsync(BackendErrorInfo error, CancellationToken ct)
    {
        // Backend errors are not put to anyone: the error is noted and the run is told to cancel.
        AddEvent("note", $"The AI backend reported an error ({error.Kind}): {error.Message}");
        return Task.FromResult(BackendErrorChoice.Cancel);
    }

    public async Task<BuildFailureChoice> OnBuildFailedAsync(BuildResult result, CancellationToken ct)
    {
        var step = new Pending { Kind = StepKind.BuildFailed, Data = result };
        return (BuildFailureChoice)await PublishAsync(step, ct).ConfigureAwait(false);
    }

    public async Task<bool> ConfirmDeleteCreatedFilesAsync(IReadOnlyList<string> files, CancellationToken ct)
    {
        lock (_gate)
        {
            // A preset choice is used as it is and noted. Without one, the vendor is asked through
            // a ConfirmDelete step.
            if (_deleteCreatedOverride is { } preset)
            {
                _events.Add(("note", preset ? "The created files are deleted as asked." : "The created files are kept as asked."));
                return preset;
            }
        }
        var step = new Pending { Kind = StepKind.ConfirmDelete, Data = files.ToList() };
        return (bool)await PublishAsync(step, ct).ConfigureAwait(false);
    }

    public void Receipt(TransferReceipt receipt)
    {
        // A receipt without a request id shows an empty id in the text.
        AddEvent("receipt", $"{receipt.Purpose} request {receipt.RequestId ?? ""} answered by {receipt.BackendDisplayName}; {receipt.ItemsSent.Count} items were in it.");
    }

    public Task<bool> ConfirmBuildOutputAsync(BuildOutputDisclosure disclosure, CancellationToken ct)
    {
        // Always accepted without waiting; the note records the text's length and the repair
        // attempt.
        AddEvent("note", $"The build output ({disclosure.Text.Length} characters, cleaned of secrets) goes to Claude to propose a fix (attempt {disclosure.RepairAttempt}).");
        return Task.FromResult(true);
    }

    public void ReportProgress(ProgressDetail progress)
    {
        // Build progress ticks are no event; a report without elapsed time and the two
        // phase reports are.
        if (progress.Phase == ProgressPhase.BuildProgress) return;
        // BuildProgress ticks never become events. Other reports become events when their elapsed
        // time is zero; BuildStepStarted and AgentEnded reports always do.
        if (progress.Elapsed == TimeSpan.Zero || progress.Phase is ProgressPhase.BuildStepStarted or ProgressPhase.AgentEnded)
            AddEvent("progress", progress.Text);
    }

    /// <summary>
    /// Keeps what a rollback needs on disk as soon as the run has it (after the safety step, the
    /// apply and a rollback), so a run whose service stops after writing files can still be rolled back.
    /// </summary>
    public void OnRollbackStateChanged(RollbackState state)
    {
        // Kept in memory first, so LastRollbackState has it even if the disk save fails. A failed
        // save is only recorded as a note.
        lock (_gate) _rollbackState = state;
        try { _store.SaveRollbackState(RunId, state); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AddEvent("note", "The state that a later rollback needs could not be saved: " + ex.Message);
        }
        // FilesWritten is true only when the apply result lists at least one applied file.
        Update(r => r with
        {
            SafetyDone = state.SafetyRecord is not null,
            FilesWritten = state.ApplyResult is { Applied: { Count: > 0 } },
            RolledBack = state.RolledBack,
        });
    }

    public void Finish(WorkflowOutcome outcome)
    {
        // Any final state not listed counts as a failed run.
        var state = outcome.FinalState switch
        {
            WorkflowState.Completed => RunState.Completed,
            WorkflowState.Declined => RunState.Declined,
            WorkflowState.Unsupported => RunState.Unsupported,
            WorkflowState.Cancelled => RunState.Cancelled,
            _ => RunState.Failed,
        };
        // The final step kind mirrors the run state one to one.
        var kind = state switch
        {
            RunState.Completed => StepKind.Completed,
            RunState.Declined => StepKind.Declined,
            RunState.Unsupported => StepKind.Unsupported,
            RunState.Cancelled => StepKind.Cancelled,
            _ => StepKind.Failed,
        };

        // The rolled-back flag comes from the last state the observer received, and is false if
        // none came.
        var finalState = RollbackState.From(outcome) with { RolledBack = _rollbackState?.RolledBack ?? false };

        try { _store.SaveRollbackState(RunId, finalState); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AddEvent("note", "The state that a later rollback needs could not be saved: " + ex.Message);
        }

        // report.md is looked for in the session log's folder. The report path is only kept when
        // the outcome has a report and that file exists.
        var report = Path.Combine(Path.GetDirectoryName(outcome.SessionLogPath) ?? "", "report.md");
        var hasReport = outcome.Report is not null && File.Exists(report);
        var rep = outcome.Report;
        var info = new OutcomeInfo(
            State: state.ToString().ToLowerInvariant(),
            Message: _scrub.Scrub(outcome.Message),
            Summary: _scrub.ScrubOrNull(rep?.Summary),
            ReportPath: hasReport ? report : null,
            SessionLogPath: string.IsNullOrEmpty(outcome.SessionLogPath) ? null : outcome.SessionLogPath,
            Build: rep is null ? null : new BuildInfo(_scrub.Scrub(rep.Build.Kind), rep.Build.Succeeded,
                _scrub.Scrub(rep.Build.Summary), _scrub.ScrubOrNull(rep.Build.Tests?.Description)),
            ChangedFiles: rep is null ? Array.Empty<ChangedFileInfo>()
                : rep.ChangedFiles.Select(f => new ChangedFileInfo(_scrub.Scrub(f.Path.Replace('\\', '/')), f.Action, f.Origin)).ToList(),
            SafetyDescription: _scrub.ScrubOrNull(rep?.SafetyDescription),
            RolledBack: finalState.RolledBack,
            CanRollback: finalState.CanRollback && !finalState.RolledBack,
            OpenRunId: null);
        // The result page is written before the result table is added, so the saved page's info
        // has no table.
        SaveResultPage(info);
        info = info with
        {
            ResultTable = ResultTableBuilder.Build(state, info.Message, info.Build, info.SafetyDescription,
                info.ChangedFiles, info.ReportPath, info.RolledBack, info.CanRollback, _scrub)
        };
        // The record gets its final values before the in-memory outcome is set. Waiters wake only
        // in the block below, so the saved record is final before any caller sees the run as
        // finished.
        Update(r => r with
        {
            State = state, Step = StepName(kind), PlanId = null, FinishedUtc = DateTimeOffset.UtcNow,
            WorkflowState = outcome.FinalState.ToString(),
            Message = info.Message, Summary = info.Summary, ReportPath = info.ReportPath,
            SessionLogPath = info.SessionLogPath, Build = info.Build, ChangedFiles = info.ChangedFiles,
            SafetyDescription = info.SafetyDescription,
            SafetyDone = finalState.SafetyRecord is not null,
            FilesWritten = finalState.ApplyResult is { Applied: { Count: > 0 } },
            RolledBack = finalState.RolledBack,
        });
        lock (_gate)
        {
            _rollbackState = finalState;
            _outcome = outcome;
            _outcomeInfo = info;
            _finalKind = kind;
            _review?.RevokeRun(RunId);
            _pending = null;
            // Raising the sequence moves CurrentSeq past every step handed out, so callers that
            // compare numbers see a change.
            _seq++;
            NotifyLocked();
        }
        // Runs after the lock is released, once the outcome is in place.
        ApprovalGate.Unregister(this);
    }

    /// <summary>The result page next to report.md, written once when the run is finished.</summary>
    private void SaveResultPage(OutcomeInfo info)
    {
        // No path, for example when no report was kept, means no page.
        var path = ResultTableBuilder.ResultPagePathOf(info.ReportPath);
        if (path is null) return;
        try
        {
            // The saved page marks the safety step done, and marks files written when any changed
            // file is listed.
            var model = new StatusPageModel(RunId, _scrub.Scrub(_record.Folder), null, null,
                SafetyDone: true, FilesWritten: info.ChangedFiles.Count > 0,
                Outcome: info);
            // The page is written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, ReviewPage.Status(model, approved: false, saved: true), new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AddEvent("note", "The result page could not be saved next to report.md: " + ex.Message);
        }
    }

    public void FinishFaulted(Exception exception)
    {
        // The exception message is scrubbed before it goes anywhere. Rollback details come from
        // the last state the observer received.
        var text = _scrub.Scrub("The run stopped unexpectedly: " + exception.Message);
        var filesWritten = LastRollbackState?.ApplyResult is { Applied: { Count: > 0 } };
        var info = new OutcomeInfo(
            State: "failed", Message: text, Summary: null, ReportPath: null, SessionLogPath: null,
            Build: null, ChangedFiles: Array.Empty<ChangedFileInfo>(), SafetyDescription: null,
            RolledBack: LastRollbackState?.RolledBack ?? false,
            CanRollback: LastRollbackState is { CanRollback: true, RolledBack: false }, OpenRunId: null);
        info = info with { ResultTable = ResultTableBuilder.Build(RunState.Failed, text, null, null,
            info.ChangedFiles, null, info.RolledBack, info.CanRollback, _scrub) };
        // Only these fields change; the record keeps its other values, SafetyDone among them.
        Update(r => r with { State = RunState.Failed, Step = "failed", PlanId = null, FinishedUtc = DateTimeOffset.UtcNow,
            Message = text, FilesWritten = filesWritten });
        lock (_gate)
        {
            _review?.RevokeRun(RunId);
            // Finish never ran, so the outcome is a bare failure.
            _outcome = new WorkflowOutcome(WorkflowState.Failed, null, null, null, "") { Message = text };
            _outcomeInfo = info;
            _finalKind = StepKind.Failed;
            _pending = null;
            _seq++;
            NotifyLocked();
        }
        ApprovalGate.Unregister(this);
    }

    /// <summary>The current step, for a call that only asks where the run stands.</summary>
    public StepResult Current(string? error = null)
    {
        lock (_gate) return BuildLocked(_pending, error);
    }

    /// <summary>The answer for a wait that ran out before anything was ready.</summary>
    public StepResult TimedOut(TimeSpan waited)
    {
        lock (_gate)
        {
            // Only a pending plan review gets a waiting-for-vendor result, with its plan id,
            // summary and seconds waited rounded to one decimal (29.96 s shows as 30.0). Anything
            // else reports working.
            if (_pending is { Kind: StepKind.PlanReview } p)
            {
                var (view, planId) = ((PlanView, string))p.Data!;
                return Base(StepKind.WaitingForVendor) with { Waiting = new WaitingInfo(planId, _scrub.Scrub(view.Summary),
                    Math.Round(waited.TotalSeconds, 1), "The plan still waits for the vendor's decision. Nothing was changed in the project.") };
            }
            return Base(StepKind.Working);
        }
    }

    /// <summary>
    /// Each call drains the pending events and the disclosure. Every result built, rejections
    /// included, hands them out once, and a caller that drops a result loses them.
    /// </summary>
    private StepResult Base(StepKind kind, string? error = null) => new()
    {
        RunId = RunId,
        Step = kind,
        NextAction = Guidance.Next(kind),
        Error = _scrub.ScrubOrNull(error),
        Events = TakeEventsLocked(),
        Disclosure = TakeDisclosureLocked()
    };

    private IReadOnlyList<StepEvent> TakeEventsLocked()
    {
        var list = new List<StepEvent>();
        // With 5 events and 3 delivered, events 3 and 4 are returned, each scrubbed, and the
        // counter becomes 5.
        while (_eventsDelivered < _events.Count)
        {
            var (kind, text) = _events[_eventsDelivered];
            list.Add(new StepEvent(kind, _scrub.Scrub(text)));
            _eventsDelivered++;
        }
        return list;
    }

    private DisclosureInfo? TakeDisclosureLocked()
    {
        // Cleared so the same disclosure goes out only once.
        if (_disclosure is not { } d) return null;
        _disclosure = null;
        return new DisclosureInfo(
            _scrub.Scrub(d.BackendDisplayName), _scrub.Scrub(d.Model), _scrub.Scrub(d.DataPolicy),
            d.Files.Select(f => new DisclosureItem(_scrub.Scrub(f.RelativePath), f.Kind.ToString(), _scrub.Scrub(f.Reason), f.Bytes, f.Lines)).ToList(),
            _scrub.Scrub(d.GarrinoMaterial), _scrub.Scrub(d.StaysLocal), _scrub.Scrub(d.Never), _scrub.Scrub(d.EffectSentence));
    }

    private StepResult BuildLocked(Pending? pending, string? error = null, bool includePayload = true)
    {
        // A finished run wins over any pending step and carries the outcome info.
        if (_outcome is not null)
            return Base(_finalKind, error) with { Outcome = _outcomeInfo };
        if (pending is null)
            return Base(StepKind.Working, error);

        var result = Base(pending.Kind, error);
        // Without payload, the result still has the kind, next action, error, events and
        // disclosure.
        if (!includePayload) return result;
        switch (pending.Kind)
        {
            case StepKind.Questions:
                return result with { Questions = ((IReadOnlyList<Question>)pending.Data!).Select(ToInfo).ToList() };

            case StepKind.PlanNeeded:
                // The tuple comes from the AI send method. The system prompt is left out when it
                // was sent already, and messages start after the ones already shown.
                var (request, round, shown, systemSent) = ((AiRequest, int, int, bool))pending.Data!;
                return result with
                {
                    PlanRequest = new PlanRequestInfo(round, systemSent ? null : _scrub.Scrub(request.SystemPrompt), systemSent, shown,
                        request.Messages.Skip(shown).Select(m => new ChatMessage(m.Role == AiRole.User ? "user" : "assistant", _scrub.Scrub(m.Text))).ToList(),
                        "One JSON object, as the system prompt describes. No text around it.")
                };

            case StepKind.PlanReview:
                var (view, planId) = ((PlanView, string))pending.Data!;
                // The next action depends on whether the review page opened and on any problem it
                // reported.
                return result with { PlanReview = ToInfo(view, planId), NextAction = Guidance.NextPlanReview(
                    _reviewOpened, _reviewDescription, _reviewProblem) };

            case StepKind.BuildFailed:
                return result with { BuildFailed = ToInfo((BuildResult)pending.Data!) };

            case StepKind.ConfirmDelete:
                // The file list is scrubbed as a whole and offered with the fixed delete choices.
                return result with { ConfirmDelete = new ConfirmDeleteInfo("confirm-delete", _scrub.Scrub((IReadOnlyList<string>)pending.Data!), Guidance.ConfirmDeleteChoices) };

            default:
                return result;
        }
    }

    private QuestionInfo ToInfo(Question q)
    {
        // Short labels are read by option position, so ShortLabels must return one label per
        // option, in order.
        var shortLabels = QuestionForm.ShortLabels(q.Options.Select(o => (o.Id, _scrub.Scrub(o.Label))).ToList());
        var options = q.Options.Select((o, i) => new OptionInfo(o.Id, _scrub.Scrub(o.Label), _scrub.Scrub(o.Description), o.Suggested,
            _scrub.ScrubOrNull(o.SuggestedReason), o.Enabled, _scrub.ScrubOrNull(o.DisabledReason), _scrub.ScrubOrNull(o.Badge),
            o.RequiresFreeText, o.RequiresFreeText ? Guidance.TextHint(o.Validation) : null) { ShortLabel = shortLabels[i] }).ToList();
        // The default's reason comes from the option whose id matches the default. When there is
        // no default or no match, it is null.
        var defaultReason = q.DefaultOptionId is null ? null : q.Options.FirstOrDefault(o => o.Id == q.DefaultOptionId)?.SuggestedReason;
        return new QuestionInfo(q.Id, q.Topic, _scrub.Scrub(q.Text), options, q.DefaultOptionId,
            _scrub.ScrubOrNull(defaultReason), q.AllowFreeText, _scrub.ScrubOrNull(q.FreeTextLabel), q.Options.Count == 0 ? Guidance.TextHint(q.Validation) : null, _scrub.ScrubOrNull(q.Problem))
        {
            Header = _scrub.Scrub(QuestionForm.HeaderOf(q.Topic)),
            Form = QuestionForm.FormOf(q)
        };
    }

    private PlanReviewInfo ToInfo(PlanView view, string planId)
    {
        var files = view.Files.Select(f =>
        {
            var diff = f.ContainsSecret ? "(generated locally from the vendor code source; content not shown)" : _scrub.Scrub(f.Diff);
            var truncated = false;
            // A 50,000-character kit diff keeps its first 40,000 characters plus a note and is
            // marked truncated. AI diffs and the secret placeholder pass whole.
            if (f.Origin == EditOrigin.Kit && diff.Length > MaxKitDiffChars)
            {
                diff = diff[..MaxKitDiffChars] + "\n... (the rest of this diff of an integration kit file is left out; the vendor sees all of it in the review)";
                truncated = true;
            }
            return new PlanFileInfo(_scrub.Scrub(f.RelativePath.Replace('\\', '/')), Guidance.ActionText(f.Action),
                f.Origin == EditOrigin.Ai ? "ai" : "kit", _scrub.Scrub(f.Purpose), f.SizeBytes, f.ContainsSecret, f.ReplacesExisting, f.IsBinary, diff, truncated);
        }).ToList();
        return new PlanReviewInfo(planId, view.Kind == PlanKind.BuildFix ? "build_fix" : "integration", view.Revision, view.RepairAttempt,
            _scrub.Scrub(view.Summary), files, _scrub.Scrub(view.ProjectChanges), _scrub.Scrub(view.Citations),
            _scrub.Scrub(view.Verification), _scrub.Scrub(view.SafetyStep), _scrub.Scrub(view.Warnings),
            _scrub.Scrub(view.ChangedSinceLast), _scrub.Scrub(view.EffectSentence))
        { ReviewOpened = _reviewOpened, ReviewDescription = _scrub.Scrub(_reviewDescription), ReviewProblem = _scrub.ScrubOrNull(_reviewProblem) };
    }

    private BuildFailedInfo ToInfo(BuildResult result)
    {
        // Keeps the last three steps that failed or timed out. Each one's output tail is limited
        // to its last 40 lines.
        var steps = result.Steps.Where(s => s.ExitCode != 0 || s.TimedOut).TakeLast(3)
            .Select(s => new FailedStepInfo(_scrub.Scrub(s.Description), s.ExitCode, s.TimedOut, _scrub.Scrub(LastLines(s.OutputTail, 40)))).ToList();
        var problem = result.EnvironmentProblem;
        return new BuildFailedInfo("build-failed", result.Kind.ToString(), result.Stopped, _scrub.Scrub(result.Summary), steps,
            problem is null ? null : new EnvironmentProblemInfo(_scrub.Scrub(problem.Code), _scrub.Scrub(problem.Title), _scrub.Scrub(problem.Advice)),
            Guidance.BuildFailedChoices);
    }

    private static string LastLines(string text, int count)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        return lines.Length <= count ? text : "...\n" + string.Join("\n", lines.Skip(lines.Length - count));
    }

    /// <summary>
    /// One published step. The type of Data depends on Kind. Answer is completed by one of the Try
    /// methods with an object that the awaiting method casts back to its own type.
    /// </summary>
    private sealed class Pending
    {
        public required StepKind Kind { get; init; }
        public required object? Data { get; init; }
        public long Seq { get; set; }
        public string? PlanId { get; init; }
        public TaskCompletionSource<object> Answer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Since is the sequence number to wait after. Rejected holds the result to show when Accepted
    /// is false.
    /// </summary>
    public sealed record Taken(bool Accepted, long Since, StepResult? Rejected);
}
