using System.Collections.Generic;

namespace RenleVel.Service;

/// <summary>
/// The outcome of a run: summary, report path and changed-file rows.
/// <see cref="OpenRunId"/> names the run still open on the folder when a start was refused for it.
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
    /// (<see cref="ResultTableBuilder.Build"/>); null on a report-only stop, which settles on
    /// entry instead. Serialized as the contract's <c>ResultTable</c>.</summary>
    public string ResultTable { get; init; }
}
