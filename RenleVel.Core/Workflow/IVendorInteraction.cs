using RenleVel.Core.Building;

namespace RenleVel.Core.Workflow;

/// <summary>The user's side of a run: messages, progress, questions and decisions. Each front end implements it.</summary>
public interface IVendorInteraction
{
    void Say(string message);

    void Progress(WorkflowState state, string message);

    void ReportProgress(ProgressDetail detail);

    void Receipt(TransferReceipt receipt);

    Task<IReadOnlyList<Answer>> AskAsync(IReadOnlyList<Question> questions, CancellationToken ct);

    /// <summary>
    /// The Disclosure is built before anything is sent. A false result means the run does not go
    /// ahead with this disclosure.
    /// </summary>
    Task<bool> ConfirmDisclosureAsync(Disclosure disclosure, CancellationToken ct);

    /// <summary>Asks before the failed build output goes to the AI for a fix; false keeps it here.</summary>
    Task<bool> ConfirmBuildOutputAsync(BuildOutputDisclosure disclosure, CancellationToken ct);

    Task<PlanDecision> ReviewPlanAsync(PlanView plan, CancellationToken ct);

    Task<BackendErrorChoice> OnBackendErrorAsync(BackendErrorInfo error, CancellationToken ct);

    Task<BuildFailureChoice> OnBuildFailedAsync(BuildResult build, CancellationToken ct);

    Task<bool> ConfirmDeleteCreatedFilesAsync(IReadOnlyList<string> createdFiles, CancellationToken ct);
}

/// <summary>Optionally implemented by an <see cref="IVendorInteraction"/> that wants to know what can be undone.</summary>
public interface IRollbackStateObserver
{
    /// <summary>
    /// Receives the new state each time what can be undone changes.
    /// </summary>
    void OnRollbackStateChanged(RollbackState state);
}
