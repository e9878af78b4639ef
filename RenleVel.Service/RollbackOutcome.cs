namespace RenleVel.Service;

/// <summary>Outcome of an explicit rollback. <c>Restored</c>/<c>Deleted</c> list file paths.</summary>
public sealed record RollbackOutcome(
    string RunId,
    bool Succeeded,
    string Message,
    IReadOnlyList<string> Restored,
    IReadOnlyList<string> Deleted,
    IReadOnlyList<string> DeletedDirectories,
    IReadOnlyList<string> LeftInPlace,
    IReadOnlyList<string> Errors);
