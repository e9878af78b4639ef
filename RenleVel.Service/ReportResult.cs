namespace RenleVel.Service;

/// <summary>Result of <c>GenerateReport</c> for a run.</summary>
public sealed record ReportResult(
    string RunId,
    RunState State,
    string ReportPath,
    string Summary,
    BuildInfo Build,
    IReadOnlyList<ChangedFileInfo> ChangedFiles,
    string SafetyDescription,
    bool RolledBack,
    string? Problem)
{
    /// <summary>A ready-to-paste Markdown result table (build pass/fail, changed files, safety).</summary>
    public string? ResultTable { get; init; }
}
