namespace RenleVel.Core.Planning;

/// <summary>What one edit will do to one file: the text added, removed or changed (for the
/// diff), and, for a copied component file, its source, size and checksum.
/// Built without writing anything by <see cref="ChangePreview"/>.</summary>
public sealed record FilePreview
{
    /// <summary>What a secret file's preview carries in place of its content.</summary>
    public const string SecretDiffPlaceholder = "(generated locally from the vendor code source; content not shown)";

    /// <summary>Path of the file, relative to the vendor code source folder, forward slashes.</summary>
    public required string RelativePath { get; init; }

    public required EditAction Action { get; init; }

    /// <summary>
    /// Not required, so an unset origin is the enum's zero value.
    /// </summary>
    public EditOrigin Origin { get; init; }

    /// <summary>The supervisor's one-sentence reason for the edit.</summary>
    public string Purpose { get; init; } = "";

    /// <summary>Authoritative references from the grounding packet.</summary>
    public IReadOnlyList<string> Citations { get; init; } = Array.Empty<string>();

    /// <summary>The text being removed by a modify edit, as written in the source (line endings kept).</summary>
    public string? OldText { get; init; }

    /// <summary>The text added: the whole new content for a created file, or for a modify edit
    /// what the edit produces (equal to the applied result of its blocks).</summary>
    public string? NewText { get; init; }

    /// <summary>A unified diff of what the edit changes: the blocks seen, grouped and numbered,
    /// or, for a created file, its full content.</summary>
    public string Diff { get; init; } = "";

    /// <summary>The file is not text (a copied image, binary, or not UTF-8): it is copied
    /// exactly as it is, and <see cref="NewText"/> is null.</summary>
    public bool IsBinary { get; init; }

    /// <summary>The content came from a local secret, so the honest share warnings apply when
    /// the result is shared.</summary>
    public bool ContainsSecret { get; init; }

    /// <summary>A create edit targets a path that already exists: the preview then shows the
    /// full file being replaced, with whole file hashes before and after.</summary>
    public bool ReplacesExisting { get; init; }

    /// <summary>The length once written, in bytes.</summary>
    public long SizeBytes { get; init; }

    /// <summary>SHA-256 of the new content (copied file or created file), for the audit record.</summary>
    public string? Sha256 { get; init; }

    /// <summary>SHA-256 of the file being modified or replaced before the edit.</summary>
    public string? OldSha256 { get; init; }

    /// <summary>
    /// Overrides the record's default text, which would list every property, OldText, NewText and
    /// Diff included. This form carries only the action, path, size and flags, so secret content
    /// never appears through it. A created text file reads "Create docs/a.txt (120 bytes)". With
    /// both secret and binary set, it reads "... (120 bytes, secret content not shown, binary)".
    /// </summary>
    public override string ToString() =>
        $"{Action} {RelativePath} ({SizeBytes} bytes" +
        $"{(ContainsSecret ? ", secret content not shown" : "")}" +
        $"{(IsBinary ? ", binary" : "")}" +
        $"{(ReplacesExisting ? ", replaces the existing file" : "")})";

    /// <summary>
    /// Log lines use the same text as ToString, so any change to that format changes the log too.
    /// </summary>
    public string ToLogLine() => ToString();
}
