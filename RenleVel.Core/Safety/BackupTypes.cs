namespace RenleVel.Core.Safety;

/// <summary>The outcome of <see cref="BackupService.Create"/>.</summary>
public sealed class BackupResult
{
    /// <summary>
    /// Read with Cancelled and Verified; a run stopped by the user leaves a partial copy that was
    /// not checked.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>The user stopped it; a partial, unverified copy may be on disk.</summary>
    public bool Cancelled { get; init; }

    /// <summary>Every copy was read back and matched its SHA-256.</summary>
    public bool Verified { get; init; }

    public string BackupFolder { get; init; } = "";

    public int FileCount { get; init; }

    public long TotalBytes { get; init; }

    public string? ManifestPath { get; init; }

    /// <summary>
    /// Empty, not null, unless a caller sets null explicitly; the same holds for Skipped.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = [];

    /// <summary>Files left out (links, unreadable files).</summary>
    public IReadOnlyList<string> Skipped { get; init; } = [];

    /// <summary>
    /// The counts and free space measured before copying, so a caller can show why a backup did not
    /// fit.
    /// </summary>
    public BackupPreflight? Preflight { get; init; }
}

/// <summary><c>backup-manifest.json</c> in the backup folder.</summary>
public sealed class BackupManifest
{
    public string SourceRoot { get; set; } = "";

    public DateTime CreatedUtc { get; set; }

    /// <summary>
    /// One entry per copied file; Verify reads each copy back and compares it with Size and Sha256.
    /// </summary>
    public List<BackupManifestFile> Files { get; set; } = [];
}

/// <summary>One copied file of a <see cref="BackupManifest"/>.</summary>
public sealed class BackupManifestFile
{
    public string RelativePath { get; set; } = "";

    public long Size { get; set; }

    /// <summary>Lower-case hex.</summary>
    public string Sha256 { get; set; } = "";
}

/// <summary>Backup progress: a stage, counts and a sentence.</summary>
public sealed record BackupProgress(BackupStage Stage, int Current, int Total, string Text, BackupPreflight? Preflight = null);

/// <summary>What a backup will copy and whether it fits.</summary>
/// <param name="ExcludedFolders">Folders left out (.git, .vs).</param>
/// <param name="SkippedLinks">Links that are not followed.</param>
/// <param name="FreeBytes">Free space on the backup drive; null when unknown.</param>
public sealed record BackupPreflight(int FileCount, long TotalBytes, IReadOnlyList<string> ExcludedFolders,
    IReadOnlyList<string> SkippedLinks, long? FreeBytes, string BackupDrive)
{
    /// <summary>Room for the files and 1 MiB more; true when the free space is unknown.</summary>
    public bool HasEnoughSpace => FreeBytes is not { } free || free >= TotalBytes + 1024L * 1024;

    /// <summary>"3 files (1.2 KB)".</summary>
    public string Describe() => $"{FileCount} {(FileCount == 1 ? "file" : "files")} ({ByteSize.Format(TotalBytes)})";
}

/// <summary>The outcome of <see cref="BackupService.Verify"/>.</summary>
public sealed record BackupVerification(bool Verified, int FileCount, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Outside the positional parameters, so it stays false unless set in an initializer.
    /// </summary>
    public bool Cancelled { get; init; }
}

/// <summary>The outcome of <see cref="BackupService.Restore"/>.</summary>
public sealed record RestoreResult(bool Succeeded, IReadOnlyList<string> Restored, IReadOnlyList<string> Errors);
