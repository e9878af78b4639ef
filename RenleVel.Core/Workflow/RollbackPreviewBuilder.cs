/*
 * Builds a rollback preview from a finished workflow outcome. It picks the safety or commit
 * record, then sorts each applied file by comparing its current hash with the hash the integration
 * wrote. Last, it checks that the backup folder or git repository needed to restore is still
 * there. Build is the entry point, and SameHash is its only disk read of file contents; nothing is
 * written.
 */
using RenleVel.Core.Inspection;
using RenleVel.Core.Planning;
using RenleVel.Core.Safety;

namespace RenleVel.Core.Workflow;

internal static class RollbackPreviewBuilder
{
    public static RollbackPreview Build(WorkflowOutcome outcome, IGitClient git)
    {
        // SafetyRecord wins when both are set; CommitRecord is used only when SafetyRecord is
        // null.
        var record = outcome.SafetyRecord ?? outcome.CommitRecord;
        // With no record or no applied files, the preview says rollback is impossible and carries
        // an empty VerificationText.
        if (record == null || outcome.ApplyResult == null || outcome.ApplyResult.Applied.Count == 0)
        {
            return new RollbackPreview
            {
                CanRollback = false,
                Problem = "There is nothing to roll back: no safety step was made or no file was changed.",
                VerificationText = "",
            };
        }

        // Secret paths go through the same Normalize as the applied paths below and are matched
        // ignoring case, so the lookup on the next lines lines up.
        var secretFiles = new HashSet<string>(outcome.SecretFiles.Select(Normalize), StringComparer.OrdinalIgnoreCase);

        var files = new List<RollbackFileState>();
        foreach (var was in outcome.ApplyResult.Applied)
        {
            var path = Normalize(was.RelativePath);
            var holdsVendorCode = secretFiles.Contains(path);
            // A path that does not resolve gives null, and the file is then treated as absent.
            var result = PathSafety.ResolveRelative(record.SourceRoot, was.RelativePath, out _);
            var current = result != null && File.Exists(result);
            // This is true only when the file exists and hashes to NewSha256; a read failure in
            // SameHash counts as changed.
            var unchangedSinceThen = current && SameHash(result!, was.NewSha256);

            // Modified or replaced files are restored when missing or unchanged; for example, a
            // deleted file has current false and gets Restore, while a file edited afterwards is
            // kept.
            if (was.Action == EditAction.Modify || was.Replaced)
            {
                files.Add(!current || unchangedSinceThen
                    ? new RollbackFileState(path, RollbackFileAction.Restore, holdsVendorCode,
                        current ? "Unchanged since the integration: it will be restored." : "The file is gone: it will be restored.")
                    : new RollbackFileState(path, RollbackFileAction.KeepChangedAfterwards, holdsVendorCode,
                        "You changed it after the integration: it will be kept."));
                continue;
            }

            // Created files that no longer exist get no entry, and neither does any other applied
            // file that matches neither branch.
            if (was.Created && current)
            {
                files.Add(unchangedSinceThen
                    ? new RollbackFileState(path, RollbackFileAction.Created, holdsVendorCode,
                        holdsVendorCode
                            ? "Created by the integration; it holds the vendor code. If you keep it, the vendor code stays in your project."
                            : "Created by the integration.")
                    : new RollbackFileState(path, RollbackFileAction.KeepChangedAfterwards, holdsVendorCode,
                        "Created by the integration but changed by you afterwards: it will be kept, even when the created files are deleted."));
            }
        }

        bool verified;
        string verificationText;
        // Only the Backup kind checks a folder; every other kind is treated as a commit snapshot.
        if (record.Kind == SafetyKind.Backup)
        {
            if (string.IsNullOrEmpty(record.BackupFolder) || !Directory.Exists(record.BackupFolder))
            {
                verified = false;
                verificationText = "The backup folder is missing, so the files can't be restored from it.";
            }
            else
            {
                var check = BackupService.Verify(record.BackupFolder);
                verified = check.Verified;
                // At most the first three backup errors are shown.
                verificationText = check.Verified
                    ? $"Verified: {check.FileCount} of {check.FileCount} files match."
                    : "The backup copy did not pass the check: " + string.Join(" ", check.Errors.Take(3));
            }
        }
        else
        {
            var status = string.IsNullOrEmpty(record.RepositoryRoot) ? null : git.GetStatus(record.RepositoryRoot!);
            // Verification needs a found repository and a non-empty commit hash.
            verified = status != null && status.IsRepository && !string.IsNullOrEmpty(record.CommitHash);
            string shortHash;
            // A 40-character hash becomes its first 7 characters, and a hash of 7 or fewer is kept
            // whole.
            shortHash = record.CommitHash is { Length: > 7 } h ? h[..7] : record.CommitHash!;
            verificationText = verified
                    ? "Commit " + shortHash + " is recorded and the repository was found; the files are restored from it."
                    : "The repository of the snapshot commit was not found, so the files can't be restored from it.";
        }

        // CanRollback is true here even when SafetyVerified is false, so callers must check both.
        return new RollbackPreview
        {
            CanRollback = true,
            Kind = record.Kind,
            BackupFolder = record.BackupFolder,
            CommitHash = record.CommitHash,
            RepositoryRoot = record.RepositoryRoot,
            Description = record.Description,
            SafetyVerified = verified,
            VerificationText = verificationText,
            Files = files,
        };
    }

    private static string Normalize(string path) => ChangeSet.NormalizeRelativePath(path);

    internal static bool SameHash(string path, string expected)
    {
        // The hex comparison ignores case; IO and access errors give false, and other exceptions
        // propagate.
        try { return string.Equals(PathSafety.Sha256HexOfFile(path), expected, StringComparison.OrdinalIgnoreCase); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
