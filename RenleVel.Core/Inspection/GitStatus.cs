namespace RenleVel.Core.Inspection;

/// <summary>The Git state of a folder.</summary>
public sealed class GitStatus
{
    public bool IsRepository { get; init; }

    public string? RepositoryRoot { get; init; }

    /// <summary>The current branch; "HEAD" when detached.</summary>
    public string? Branch { get; init; }

    /// <summary>Why Git could not be asked, or null.</summary>
    public string? Error { get; init; }

    public bool HasUncommittedChanges { get; init; }

    /// <summary>The changed files, relative to the repository root.</summary>
    public IReadOnlyList<string> ChangedFiles { get; init; } = [];
}
