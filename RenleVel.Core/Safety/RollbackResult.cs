namespace RenleVel.Core.Safety;

/// <summary>What a rollback restored, deleted and left in place.</summary>
public sealed class RollbackResult
{
    /// <summary>
    /// True only when Errors is empty, as RollbackService sets it; kept files do not count as
    /// failures.
    /// </summary>
    public bool Succeeded { get; init; }

    public IReadOnlyList<string> Restored { get; init; } = [];

    /// <summary>Files the run had created.</summary>
    public IReadOnlyList<string> Deleted { get; init; } = [];

    /// <summary>
    /// Emptied folders the run had created, deepest first.
    /// </summary>
    public IReadOnlyList<string> DeletedDirectories { get; init; } = [];

    /// <summary>Files kept, e.g. changed again after the run.</summary>
    public IReadOnlyList<string> LeftInPlace { get; init; } = [];

    public IReadOnlyList<string> Errors { get; init; } = [];
}
