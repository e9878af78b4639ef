namespace RenleVel.Core.Workflow;

/// <summary>
/// What the vendor chose about the project backup and git commit.
/// </summary>
public sealed record SafetyPlan
{
    /// <summary>
    /// Init-only, so a plan is fixed once built; unset flags stay false.
    /// </summary>
    public bool Backup { get; init; }
    public string? BackupRoot { get; init; }
    public bool Commit { get; init; }
    public string? CommitMessage { get; init; }
    public bool IncludeUncommittedChanges { get; init; }
}
