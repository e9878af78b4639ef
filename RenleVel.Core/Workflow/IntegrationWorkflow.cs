namespace RenleVel.Core.Workflow;

using RenleVel.Core.Ai;
using RenleVel.Core.Safety;

/// <summary>
/// The supported way to drive one integration run from any front end: construct it once and call one of the
/// <c>RunAsync</c> overloads per run.
/// </summary>
public sealed class IntegrationWorkflow
{
    private readonly WorkflowServices _services;

    public IntegrationWorkflow(WorkflowServices services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    /// <summary>Runs one complete workflow run, with no UI configuration beyond the request text.</summary>
    public Task<WorkflowOutcome> RunAsync(string requestText, IVendorInteraction ui, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ui);
        // This method is not async, so a null ui throws straight from the call instead of
        // surfacing through the returned task.
        var run = new WorkflowRun(_services, ui, ct, requestText ?? "", preferences: null);
        // Each call builds a fresh WorkflowRun, so the only state this class keeps between runs is
        // the services.
        return run.ExecuteAsync();
    }

    /// <summary>Runs one complete workflow run, with the choices a front end made in its own UI beforehand
    /// (see <see cref="RunPreferences"/>).</summary>
    public Task<WorkflowOutcome> RunAsync(
        string requestText, RunPreferences? preferences, IVendorInteraction ui, CancellationToken ct)
    {
        // This overload rejects null preferences; a caller with no preferences uses the other
        // overload, which passes null itself.
        ArgumentNullException.ThrowIfNull(preferences);
        ArgumentNullException.ThrowIfNull(ui);
        var run = new WorkflowRun(_services, ui, ct, requestText ?? "", preferences);
        return run.ExecuteAsync();
    }

    /// <summary>Restores the snapshot <paramref name="outcome"/> took. Does not call the AI at all.</summary>
    public async Task<RollbackResult> RollbackAsync(WorkflowOutcome outcome, IVendorInteraction ui, CancellationToken ct)
    {
        // Because this method is async, these checks fail through the returned task rather than at
        // the call.
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentNullException.ThrowIfNull(ui);
        // This run is built only to carry out the rollback, so it gets no request text and no
        // preferences.
        var run = new WorkflowRun(_services, ui, ct, requestText: "", preferences: null);
        return await run.RollbackOutcomeAsync(outcome).ConfigureAwait(false);
    }

    /// <summary>Restores the snapshot <paramref name="outcome"/> took, deleting any file the workflow itself added
    /// only when <paramref name="deleteCreatedFiles"/>. Does not call the AI at all.</summary>
    public async Task<RollbackResult> RollbackAsync(
        WorkflowOutcome outcome, bool deleteCreatedFiles, IVendorInteraction ui, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentNullException.ThrowIfNull(ui);
        var run = new WorkflowRun(_services, ui, ct, requestText: "", preferences: null);
        return await run.RollbackOutcomeAsync(outcome, deleteCreatedFiles).ConfigureAwait(false);
    }

    /// <summary>A plain description of what <see cref="RollbackAsync(WorkflowOutcome, IVendorInteraction, CancellationToken)"/>
    /// would do for <paramref name="outcome"/> right now, without changing anything.</summary>
    public RollbackPreview PreviewRollback(WorkflowOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        return RollbackPreviewBuilder.Build(outcome, _services.Git);
    }

    /// <summary>Describes every implementation the page may show.</summary>
    public IReadOnlyList<BackendInfo> DescribeBackends(bool applyModelFilters = true) => _services.Selection.DescribeAll(applyModelFilters);

    /// <summary>Describes one implementation together with the models its service offers.</summary>
    public Task<BackendInfo> DescribeBackendAsync(
        string backendId, CancellationToken ct = default, bool applyModelFilters = true)
        => _services.Selection.DescribeWithServiceModelsAsync(backendId, ct, applyModelFilters);

    /// <summary>Settings-page connection check for one implementation.</summary>
    public Task<ConnectionTestResult> TestConnectionAsync(string backendId, CancellationToken ct = default)
        => _services.Selection.TestConnectionAsync(backendId, ct);
}
