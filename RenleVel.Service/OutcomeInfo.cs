using System.Collections.Generic;

namespace RenleVel.Service;

/// <summary>
/// The outcome of a run (contract §10): summary, report path and changed-file rows (§10.2).
/// <see cref="OpenRunId"/> names the run to open with the change-history "Open" action — the run
/// that changed the game, or its final continuation (§10.3 / §13).
/// </summary>
public sealed record OutcomeInfo(
    string State,
    string Message,
    string Summary,
    string ReportPath,
    string SessionLogPath,
    BuildInfo Build,
    IReadOnlyList<ChangedFileInfo> ChangedFiles,
    string SafetyDescription,
    bool RolledBack,
    bool CanRollback,
    string OpenRunId)
{
    /// <summary>The settled result of the run for the change history
    /// (<see cref="RunResultTable.OfState"/>); null on a report-only stop, which settles on
    /// entry instead. Serialized as the contract's <c>ResultTable</c>.</summary>
    public string ResultTable { get; init; }
}
