using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenleVel.Core.Safety;

/// <summary>
/// The single exact position the assistant remembers.
/// </summary>
public sealed record SafetyRecord
{
    /// <summary>How the position was recorded.</summary>
    public SafetyKind Kind { get; init; }

    /// <summary>Absolute path of the folder the assistant was asked to work with, verbatim.</summary>
    public string SourceRoot { get; init; } = "";

    /// <summary>
    /// Folder copy that was made, including everything inside it. Empty for a commit.
    /// </summary>
    public string BackupFolder { get; init; } = "";

    /// <summary>Git commit that was made. Empty for a backup.</summary>
    public string CommitHash { get; init; } = "";

    /// <summary>Git branch the commit was made on. Null when the repository was detached.</summary>
    public string Branch { get; init; }

    /// <summary>Root of the Git repository that was committed. Empty for a backup.</summary>
    public string RepositoryRoot { get; init; } = "";

    /// <summary>When the position was recorded, UTC.</summary>
    public DateTime Utc { get; init; } = DateTime.UtcNow;

    /// <summary>One human-readable sentence describing the position.</summary>
    public string Description { get; init; } = "";

    /// <summary>
    /// FromJson uses these same options, so a ToJson round trip keeps the camelCase property names
    /// and reads the enum back from its name rather than a number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Serializes as indented JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>Deserializes a single record from JSON.</summary>
    public static SafetyRecord FromJson(string json) =>
        JsonSerializer.Deserialize<SafetyRecord>(json, JsonOptions)!;

    /// <summary>Builds a record for a completed backup.</summary>
    public static SafetyRecord ForBackup(string sourceRoot, BackupResult backup) => new()
    {
        Kind = SafetyKind.Backup,
        SourceRoot = sourceRoot,
        BackupFolder = backup.BackupFolder,
        Utc = DateTime.UtcNow,
        Description = $"Backup copy at {backup.BackupFolder} ({backup.FileCount} files, {(backup.Verified ? "verified" : "not verified")})",
    };

    /// <summary>Builds a record for a completed commit.</summary>
    public static SafetyRecord ForCommit(string sourceRoot, string repositoryRoot, string commitHash, string branch)
    {
        // Only the description is shortened; the full hash is still stored in CommitHash. A
        // 40-character hash becomes its first 7 characters, and a hash of 7 or fewer characters is
        // used whole.
        var shortHash = commitHash.Length > 7 ? commitHash[..7] : commitHash;
        // Null and empty branch names both count as detached. The same test below stores null, so
        // Branch is null exactly when the description says detached HEAD.
        var where = string.IsNullOrEmpty(branch) ? "a detached HEAD" : $"branch {branch}";
        return new SafetyRecord
        {
            Kind = SafetyKind.Commit,
            SourceRoot = sourceRoot,
            RepositoryRoot = repositoryRoot,
            CommitHash = commitHash,
            Branch = string.IsNullOrEmpty(branch) ? null : branch,
            Utc = DateTime.UtcNow,
            Description = $"Commit {shortHash} on {where}",
        };
    }
}
