namespace RenleVel.Core.Building;

/// <summary>How far a build check could go.</summary>
public enum BuildKind
{
    NotAvailable,
    /// <summary>
    /// Only compile or import checks ran; the build system did not.
    /// </summary>
    PartialCheck,
    FullBuild,
}

/// <summary>How a test run ended.</summary>
public enum TestOutcome
{
    NotRun,
    Passed,
    Failed,
    /// <summary>Passed, but some tests were skipped because no protection key was attached.</summary>
    SkippedNoKey,
}
