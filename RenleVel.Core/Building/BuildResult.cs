namespace RenleVel.Core.Building;

/// <summary>
/// One command line the build runs, before it starts.
/// </summary>
/// <param name="Description">A sentence fragment for the progress list, like "build" or "run the tests".</param>
/// <param name="IsTest">Whether the command runs tests rather than building.</param>
/// <param name="Index">The command's place in the build, from zero.</param>
public sealed record BuildStepStart(string Description, bool IsTest, int Index);

/// <summary>
/// One command line the build ran.
/// </summary>
/// <param name="Description">What the command does, for the progress list.</param>
/// <param name="CommandLine">The exact command line that ran.</param>
/// <param name="ExitCode">Its exit status.</param>
/// <param name="TimedOut">Whether the command was stopped because it took too long.</param>
/// <param name="OutputTail">The last lines of its output.</param>
public sealed record BuildStep(string Description, string CommandLine, int ExitCode, bool TimedOut, string OutputTail);

/// <summary>
/// How a project's build went.
/// </summary>
public sealed class BuildResult {
    /// <summary>Each command the build ran, in order.</summary>
    public IReadOnlyList<BuildStep> Steps { get; init; } = Array.Empty<BuildStep>();
    /// <summary>Whether every command the build ran succeeded.</summary>
    public bool Succeeded { get; init; }
    /// <summary>A summary of the build; empty when there is none.</summary>
    public string Summary { get; init; } = "";
    /// <summary>The results of the tests that ran; <see cref="TestSummary.None"/> when there are none.</summary>
    public TestSummary Tests { get; init; } = TestSummary.None;
    /// <summary>What the build is made with.</summary>
    public BuildKind Kind { get; init; }
    /// <summary>Whether the build was stopped before it finished.</summary>
    public bool Stopped { get; init; }
    /// <summary>The problem the build ran into, when it failed and the cause is clear; otherwise <c>null</c>.</summary>
    public BuildEnvironmentProblem? EnvironmentProblem => BuildEnvironmentProblem.Detect(this);
}
