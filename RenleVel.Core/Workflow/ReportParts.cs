namespace RenleVel.Core.Workflow;

/// <summary>One file touched during a correction request, for the final report.</summary>
public sealed record ReportedFile(string Path, string Action, string Origin, string Purpose);

/// <summary>One backend involved in answering the request, for the final report.</summary>
public sealed record BackendUsage(string BackendId, string DisplayName, string Model, int Requests);

/// <summary>The result of the build or the test command, for the final report.</summary>
public sealed record BuildReport(string Kind, bool Succeeded, string Summary, string LastCommand, TestReport? Tests = null);

/// <summary>The categorised result of a test run.</summary>
public sealed record TestReport(string Outcome, string Description, int Passed, int Failed, int Skipped,
    IReadOnlyList<string> SkippedTests);
