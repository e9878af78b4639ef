namespace RenleVel.Core.Planning;

/// <summary>Outcome of checking a change set before it is applied or its preview is built: nothing is
/// touched unless it validates, and every problem found is reported
/// together rather than the first one.</summary>
public sealed record ValidationResult(
    bool IsValid,
    IReadOnlyList<string> Errors);
