using RenleVel.Core.Inspection;
using RenleVel.Core.Planning;
using RenleVel.Core.Workflow;

namespace RenleVel.Core.Safety;

/// <summary>Undoes an applied change from the backup copy or the snapshot commit.</summary>
/// <remarks>The rules are the ones the rollback preview shows (RollbackPreviewBuilder): a modified or replaced file is
/// restored when it is unchanged since the integration or gone; a created file is deleted, when asked, only when it is
/// unchanged; a file changed afterwards is kept.</remarks>
public sealed class RollbackService(IGitClient git)
{
    private readonly IGitClient _git = git;

    /// <summary>Restores the files of <paramref name="applied"/>; created files and folders are deleted when <paramref name="deleteCreatedFiles"/>.</summary>
    public RollbackResult Rollback(SafetyRecord record, ApplyResult applied, bool deleteCreatedFiles)
    {
        var restore = new List<string>();
        var delete = new List<(string Key, string Full)>();
        var leftInPlace = new List<string>();
        var errors = new List<string>();

        // First pass only sorts files into restore, delete and keep; nothing on disk changes until
        // every path has resolved.
        foreach (var file in applied.Applied)
        {
            var key = ChangeSet.NormalizeRelativePath(file.RelativePath);
            // A path that resolves outside the source root is an error, and any error here blocks
            // all restoring and deleting below.
            var full = PathSafety.ResolveRelative(record.SourceRoot, file.RelativePath, out var refusal);
            if (full is null)
            {
                errors.Add($"{key}: {refusal}");
                continue;
            }
            var current = File.Exists(full);
            // Unchanged means the file still has the hash the integration wrote; a missing file is
            // never unchanged.
            var unchangedSinceThen = current && RollbackPreviewBuilder.SameHash(full, file.NewSha256);

            if (file.Action == EditAction.Modify || file.Replaced)
            {
                // A missing modified file is restored too: it was removed after the run, so
                // nothing newer is lost.
                if (!current || unchangedSinceThen)
                {
                    restore.Add(key);
                }
                else
                {
                    leftInPlace.Add(key);
                }
            }
            else if (file.Created && current)
            {
                // A created file that is already gone needs nothing; one edited afterwards is kept
                // even when deletion was asked.
                if (unchangedSinceThen && deleteCreatedFiles)
                {
                    delete.Add((key, full));
                }
                else
                {
                    leftInPlace.Add(key);
                }
            }
        }

        IReadOnlyList<string> restored = [];
        // Restoring is all or nothing on resolve errors: a single refused path means no file is
        // restored.
        if (errors.Count == 0 && restore.Count > 0)
        {
            if (record.Kind == SafetyKind.Backup)
            {
                // Restore may restore some files and report errors for others; both are passed on.
                var result = BackupService.Restore(record.BackupFolder, record.SourceRoot, restore);
                restored = result.Restored;
                errors.AddRange(result.Errors);
            }
            else if (string.IsNullOrEmpty(record.CommitHash))
            {
                errors.Add("The snapshot commit is not recorded, so no file was restored.");
            }
            else
            {
                // git takes '/' on every system.
                var error = _git.RestoreFiles(record.SourceRoot, record.CommitHash, restore.Select(p => p.Replace('\\', '/')).ToList());
                // git reports one error for the whole list, so either every file counts as
                // restored or none does.
                if (error is null)
                {
                    restored = restore;
                }
                else
                {
                    errors.Add($"The files could not be restored from commit {record.CommitHash}: {error}");
                }
            }
        }

        var deleted = new List<string>();
        var deletedDirectories = new List<string>();
        if (errors.Count > 0)
        {
            // A half-undone integration would not build: the created files go only with the changed files restored.
            if (delete.Count > 0)
            {
                errors.Add("The created files were not deleted, because the changed files could not be restored.");
            }
        }
        else
        {
            // A failed deletion is recorded and the loop goes on with the next file.
            foreach (var (key, full) in delete)
            {
                try
                {
                    File.Delete(full);
                    deleted.Add(key);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    errors.Add($"{key}: could not be deleted ({ex.Message.Trim()})");
                }
            }

            if (deleteCreatedFiles)
            {
                // Deepest first, and only the empty ones: a folder that holds a kept file stays.
                foreach (var directory in applied.CreatedDirectories.OrderByDescending(d => d.Length))
                {
                    var full = PathSafety.ResolveRelative(record.SourceRoot, directory, out _);
                    // A refused path, a folder already gone or one that still holds entries is
                    // skipped without an error.
                    if (full is null || !Directory.Exists(full) || Directory.EnumerateFileSystemEntries(full).Any())
                    {
                        continue;
                    }
                    try
                    {
                        Directory.Delete(full);
                        deletedDirectories.Add(ChangeSet.NormalizeRelativePath(directory));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        errors.Add($"{ChangeSet.NormalizeRelativePath(directory)}: the folder could not be deleted ({ex.Message.Trim()})");
                    }
                }
            }
        }

        // Succeeded ignores LeftInPlace: kept files are part of a successful rollback.
        return new RollbackResult
        {
            Succeeded = errors.Count == 0,
            Restored = restored,
            Deleted = deleted,
            DeletedDirectories = deletedDirectories,
            LeftInPlace = leftInPlace,
            Errors = errors,
        };
    }
}
