using RenleVel.Core.Safety;

namespace RenleVel.Core.Workflow;

/// <summary>Progress detail: a phase, counts, human text, elapsed time and whether stopping is currently allowed.</summary>
public sealed record ProgressDetail(
    ProgressPhase Phase,
    int Current,
    int Total,
    string Text,
    TimeSpan Elapsed,
    bool CanStopNow = true)
{
    /// <summary>
    /// Stopping is refused only while applying; every other phase, including unknown values,
    /// reports stopping as allowed.
    /// </summary>
    public static bool CanStop(ProgressPhase phase) => phase != ProgressPhase.Applying;

    /// <summary>Optional backup preflight information attached to this progress detail.</summary>
    public BackupPreflight? Preflight { get; init; }
}
