namespace RenleVel.Mcp;

/// <summary>
/// The time limits that belong to the tools. Extracted - like HostSettings -
/// so the tests see the same values the host runs with.
/// </summary>
public sealed record ToolLimits
{
    /// <summary>
    /// Longest per-call time limit a tool may use; four minutes by default.
    /// </summary>
    public TimeSpan MaxCall { get; init; } = TimeSpan.FromMinutes(4);
}
