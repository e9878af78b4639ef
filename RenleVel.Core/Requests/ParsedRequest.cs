namespace RenleVel.Core.Requests;

/// <summary>
/// Everything the user explicitly asked for in one request.
/// </summary>
public sealed record ParsedRequest
{
    /// <summary>The complete request, verbatim.</summary>
    public string OriginalText { get; init; } = "";

    /// <summary>The folder the request is about, exactly as written; null when none was named.</summary>
    public string SourceFolder { get; init; }

    /// <summary>The work that was asked for.</summary>
    public IntegrationTask Tasks { get; init; }

    /// <summary>Where an insertion was asked to go, or null when no placement was named.</summary>
    public PlacementHint? Placement { get; init; }

    /// <summary>The safety step asked for.</summary>
    public SafetyStep SafetyStep { get; init; }

    /// <summary>True when a descriptive commit message was asked for.</summary>
    public bool WantsDescriptiveCommitMessage { get; init; }

    /// <summary>GARRINO function names and method signatures that were named.</summary>
    public IReadOnlyList<string> GarrinoFunctions { get; init; } = [];

    /// <summary>
    /// Non-null when the request is declined.
    /// </summary>
    public string DeclineReason { get; init; }

    /// <summary>
    /// The pieces of the request that the parser could not interpret on its own.
    /// Empty when nothing is unclear.
    /// </summary>
    public IReadOnlyList<string> Unclear { get; init; } = [];

    /// <summary>True when the request is not declined.</summary>
    public bool IsSupported => DeclineReason is null;
}
