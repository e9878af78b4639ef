namespace RenleVel.Core.Safety;

/// <summary>How a <see cref="SafetyRecord"/> keeps the position.</summary>
public enum SafetyKind
{
    /// <summary>
    /// Backup restores from the backup folder; Commit restores through git from the snapshot
    /// commit.
    /// </summary>
    Backup,
    Commit,
}

/// <summary>Where a backup stands, for its progress.</summary>
public enum BackupStage
{
    Preflight,
    Copying,
    Verifying,
    Verified,
}

/// <summary>What the snapshot commit does with changes not yet committed.</summary>
public enum UncommittedChangesHandling
{
    /// <summary>Stop without a commit.</summary>
    Abort,
    /// <summary>Commit them with the snapshot.</summary>
    IncludeInSnapshot,
}
