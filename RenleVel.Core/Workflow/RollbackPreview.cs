namespace RenleVel.Core.Workflow;

using RenleVel.Core.Safety;

/// <summary>
/// What would happen for each file when the requested version is restored, with nothing written.
/// </summary>
public sealed record RollbackPreview
{
    /// <summary>True when there is something to roll back to and it can be restored.</summary>
    public bool CanRollback { get; init; }

    /// <summary>Why it cannot; an empty string when <see cref="CanRollback"/>.</summary>
    public string Problem { get; init; } = "";

    /// <summary>What the safety check found of the requested version, or null when there is no recorded safety
    /// information.</summary>
    public SafetyKind? Kind { get; init; }

    /// <summary>The requested version's backup folder.</summary>
    public string BackupFolder { get; init; } = "";

    /// <summary>The requested backup version's name.</summary>
    public string CommitHash { get; init; } = "";

    /// <summary>The repository it would roll back.</summary>
    public string RepositoryRoot { get; init; } = "";

    /// <summary>The "what these versions mean" wording the snapshot recorded.</summary>
    public string Description { get; init; } = "";

    /// <summary>What the snapshot's own check said of the requested version.</summary>
    public bool SafetyVerified { get; init; }

    /// <summary>The verification text the snapshot recorded.</summary>
    public string VerificationText { get; init; } = "";

    /// <summary>What would happen for each file.</summary>
    public IReadOnlyList<RollbackFileState> Files { get; init; } = Array.Empty<RollbackFileState>();

    /// <summary>How many files would be restored (<see cref="RollbackFileAction.Restore"/>).</summary>
    public int RestoreCount => Files.Count(f => f.Action == RollbackFileAction.Restore);

    /// <summary>How many files would be kept as currently held (<see cref="RollbackFileAction.KeepChangedAfterwards"/>).</summary>
    public int KeptCount => Files.Count(f => f.Action == RollbackFileAction.KeepChangedAfterwards);

    /// <summary>How many files the workflow itself added (<see cref="RollbackFileAction.Created"/>); whether those are
    /// actually deleted depends on the user's choice (see
    /// <see cref="IntegrationWorkflow.RollbackAsync(WorkflowOutcome, bool, IVendorInteraction, CancellationToken)"/>).
    /// </summary>
    public int CreatedCount => Files.Count(f => f.Action == RollbackFileAction.Created);
}
