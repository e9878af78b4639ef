namespace RenleVel.Core.Planning;

/// <summary>
/// One search and its replacement within a Modify edit.
/// </summary>
public sealed record SearchReplace(string Search, string Replace);

/// <summary>The change to one file.</summary>
public sealed record FileEdit
{
    /// <summary>The file to change, relative to the source folder.</summary>
    public required string RelativePath { get; init; }

    /// <summary>
    /// Decides which of Blocks, NewContent and CopySourcePath the edit uses.
    /// </summary>
    public required EditAction Action { get; init; }

    /// <summary>The searches and replacements for a modification.</summary>
    public IReadOnlyList<SearchReplace> Blocks { get; init; } = [];

    /// <summary>The content of a file to create.</summary>
    public string? NewContent { get; init; }

    /// <summary>Where a copied file is read from.</summary>
    public string? CopySourcePath { get; init; }

    /// <summary>The model marked the file as containing a secret.</summary>
    public bool ContainsSecret { get; init; }

    /// <summary>
    /// The file already exists: a Create replaces it instead of being refused, and a
    /// CopyFile overwrites it instead of skipping past it.
    /// </summary>
    public bool ReplacesExisting { get; init; }

    /// <summary>The SHA256 hash of the file as the model saw it.</summary>
    public string? ExpectedOldSha256 { get; init; }

    /// <summary>Where the change comes from: the model, or a tool run for it.</summary>
    public EditOrigin Origin { get; init; } = EditOrigin.Ai;

    /// <summary>Why the file is there.</summary>
    public string Purpose { get; init; } = "";

    /// <summary>The ids of the documentation sources this change is based on.</summary>
    public IReadOnlyList<string> Citations { get; init; } = [];
}

/// <summary>
/// A set of changes to files: the part of a plan the application decides where to apply.
/// </summary>
public sealed class ChangeSet(IEnumerable<FileEdit> edits)
{
    /// <summary>
    /// The edits are copied into a new list, so later changes to the passed sequence do not reach
    /// this set. A null sequence throws.
    /// </summary>
    public IReadOnlyList<FileEdit> Edits { get; } = edits is { } e
        ? e.ToList()
        : throw new ArgumentNullException(nameof(edits));

    /// <summary>Every file that could be changed: the files to check before applying.</summary>
    public IReadOnlyList<string> Paths => Edits.Select(e => NormalizeRelativePath(e.RelativePath))
                                               .Distinct(StringComparer.OrdinalIgnoreCase)
                                               .ToList();

    /// <summary>
    /// A file path with forward slashes changed to backslashes, trimmed, and without
    /// leading ".\" parts.
    /// </summary>
    public static string NormalizeRelativePath(string path)
    {
        // Example: " ./.\src/a.cs " becomes "src\a.cs".
        ArgumentNullException.ThrowIfNull(path);
        // Trimming comes after the slash swap, so outer spaces cannot hide a leading ".\".
        string normalized = path.Replace('/', '\\').Trim();
        // The loop strips repeated prefixes such as ".\.\x". A "..\" prefix does not start with
        // ".\", so it stays for ResolveRelative to refuse.
        while (normalized.StartsWith(@".\", StringComparison.Ordinal))
        {
            normalized = normalized[2..];
        }
        // Outer backslashes go too: "\src\" becomes "src". Paths dedupes these forms
        // case-insensitively, as the validator's seen set does.
        return normalized.Trim('\\');
    }
}
