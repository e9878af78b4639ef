using System.Text.Json.Serialization;
using RenleVel.Core.Planning;
using RenleVel.Core.Safety;

namespace RenleVel.Core.Workflow;

/// <summary>What a later rollback of a run needs; hosts keep it as JSON.</summary>
public sealed record RollbackState
{
    /// <summary>The record the rollback restores from (the backup, else the commit).</summary>
    public SafetyRecord? SafetyRecord { get; init; }

    /// <summary>The commit record, when a backup was made as well.</summary>
    public SafetyRecord? CommitRecord { get; init; }

    /// <summary>
    /// Its Applied.Count, together with a record, decides CanRollback.
    /// </summary>
    public ApplyResult? ApplyResult { get; init; }

    public bool RolledBack { get; init; }

    /// <summary>True when there is a record and applied files to roll back.</summary>
    [JsonIgnore]
    public bool CanRollback => (SafetyRecord ?? CommitRecord) is not null && ApplyResult is { Applied.Count: > 0 };

    /// <summary>
    /// Takes only the records and applied files from the outcome. RolledBack stays false.
    /// </summary>
    public static RollbackState From(WorkflowOutcome outcome) => new()
    {
        SafetyRecord = outcome.SafetyRecord,
        CommitRecord = outcome.CommitRecord,
        ApplyResult = outcome.ApplyResult,
    };

    /// <summary>
    /// When there is nothing to roll back, returns a failed result and the service is not called.
    /// </summary>
    public RollbackResult Rollback(RollbackService service, bool deleteCreatedFiles) =>
        CanRollback
            ? service.Rollback((SafetyRecord ?? CommitRecord)!, ApplyResult!, deleteCreatedFiles)
            : new RollbackResult { Succeeded = false, Errors = ["There is nothing to roll back."] };
}
