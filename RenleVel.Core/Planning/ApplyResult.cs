namespace RenleVel.Core.Planning;

/// <summary>What <see cref="ChangeApplier.Apply"/> wrote, and what stopped it.</summary>
public sealed class ApplyResult
{
    /// <summary>
    /// False with an empty Applied means nothing was written.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// Listed in the order written. A failed apply lists only the files written before the failure.
    /// </summary>
    public IReadOnlyList<AppliedFile> Applied { get; init; } = [];

    /// <summary>The folders the apply created, so a rollback can remove exactly those.</summary>
    public IReadOnlyList<string> CreatedDirectories { get; init; } = [];

    /// <summary>
    /// Empty when Succeeded is true.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = [];
}

/// <summary>One written file.</summary>
/// <param name="Created">The file did not exist before.</param>
/// <param name="NewSha256">The SHA-256 of the written content, lower-case hex.</param>
/// <param name="ReplacedExisting">An existing file was replaced as a whole.</param>
public sealed record AppliedFile(string RelativePath, EditAction Action, bool Created, string NewSha256,
    bool ReplacedExisting = false)
{
    /// <summary>An existing file was replaced as a whole.</summary>
    public bool Replaced { get; init; } = ReplacedExisting;
}

/// <summary>Apply progress: <see cref="Current"/> of <see cref="Total"/> files, and the one being written.</summary>
public sealed record ApplyProgress(int Current, int Total, string? RelativePath);
