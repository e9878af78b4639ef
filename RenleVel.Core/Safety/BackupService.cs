/*
 * Copies a project tree into a new time-stamped folder under a backup root, writes a JSON manifest
 * with each file's relative path, size and SHA-256, and then rereads the copy to check it against
 * that manifest. Create works through the steps in order: path checks, then Preflight for the file
 * count and free space, then folder creation, then a depth-first copy through CopyAndHash. It
 * writes the manifest only if every file was copied, and then runs Verify. Verify and Restore both
 * load the manifest through ReadManifest. Restore checks the hash of every requested file before
 * it writes any of them back. Failures and cancellation come back as result objects with
 * user-facing messages.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenleVel.Core.Planning;

namespace RenleVel.Core.Safety;

/// <summary>
/// Writes and reads snapshots of a source project tree.
/// </summary>
/// <remarks>
/// <para>
/// <b>What it guarantees that git does not give you.</b> Every file is copied and then read
/// back and SHA-256-compared. Nothing is claimed that was not actually done. <c>.git</c> and
/// <c>.vs</c> are excluded, and everything else — ignored files too — is included: generated
/// headers the build needs count too.
/// </para>
/// <para>
/// <b>What a backup is not</b>, and what this type deliberately does not try to be: a git
/// history, a separate repository, an archive, a network copy or a cloud store. It is a
/// folder next to the user's backups, with a manifest.
/// </para>
/// </remarks>
public static class BackupService
{
    /// <summary>The manifest file name at the backup folder's root.</summary>
    public const string ManifestFileName = "backup-manifest.json";

    /// <summary>The subfolder that mirrors the source tree.</summary>
    public const string FilesFolderName = "files";

    /// <summary>
    /// Default free-space probe: free bytes on the drive that holds <paramref name="path"/>,
    /// or <see langword="null"/> when it cannot be determined (a UNC or unmapped path, no
    /// access).
    /// </summary>
    public static long? DefaultFreeSpace(string path)
    {
        // Any of the four caught exception types turns into null, which means "unknown", so
        // callers decide what an unknown amount of free space implies.
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // A network share path such as \\server\share has a root that starts with two
            // backslashes, and DriveInfo is not asked about it, so the probe returns null instead.
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return null;
            }
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the tree and reports what the backup would contain and how much space it needs,
    /// without writing anything. The backup runs it first and announces it before the copy,
    /// so a full disk is refused up front and the numbers the user is shown are the numbers
    /// that are about to be copied.
    /// </summary>
    public static BackupPreflight Preflight(string sourceRoot, string backupRoot, Func<string, long?>? freeSpaceOf = null, CancellationToken ct = default)
    {
        // Trimming the trailing separator makes a root given as C:\proj\ count the same as
        // C:\proj, so GetRelativePath yields names without a leading separator.
        var root = Path.GetFullPath(sourceRoot).TrimEnd(Path.DirectorySeparatorChar);
        var excluded = new List<string>();
        var skipped = new List<string>();
        var fileCount = 0;
        long totalBytes = 0;
        // The explicit stack walks the tree iteratively, so deeply nested folders cannot exhaust
        // the call stack.
        var folders = new Stack<string>();
        folders.Push(root);

        while (folders.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var current = folders.Pop();

            try
            {
                var entries = Directory.EnumerateFileSystemEntries(current);

                foreach (var entry in entries)
                {
                    var relative = Path.GetRelativePath(root, entry);
                    // This is checked before Directory.Exists, so a link that points to a folder
                    // is never pushed and its target is never counted.
                    if (PathSafety.IsReparsePoint(entry))
                    {
                        skipped.Add(relative);  // mirrors Create: it is reported as skipped, not counted
                        continue;
                    }
                    // Only the folder's own name is compared with .git and .vs, so a folder named
                    // .git anywhere in the tree is excluded, not only the one at the root.
                    if (Directory.Exists(entry))
                    {
                        if (ExcludedFolderNames.Contains(Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase))
                        {
                            excluded.Add(relative);
                            continue;
                        }
                        folders.Push(entry);
                        continue;
                    }

                    // The file is counted even when its length cannot be read, so FileCount can
                    // exceed the number of sizes added to TotalBytes.
                    fileCount++;
                    try
                    {
                        totalBytes += new FileInfo(entry).Length;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // length could not be read — space check is a lower bound, harmless
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // unreadable folder — it cannot be counted here
            }
        }

        // The drive is only a label for messages, so an unparsable backup path falls back to the
        // raw text instead of failing the preflight.
        string drive;
        try
        {
            drive = Path.GetPathRoot(Path.GetFullPath(backupRoot)) ?? backupRoot;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            drive = backupRoot;
        }

        // Sorting makes the excluded and skipped lists stable between runs, so the same tree is
        // always reported in the same order.
        var sortedExcluded = excluded.OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToList();
        var sortedSkipped = skipped.OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToList();
        // Tests can pass their own probe. Without one, the drive query above is used, and it is
        // applied to the backup root, not to the source.
        var probe = freeSpaceOf ?? DefaultFreeSpace;
        return new BackupPreflight(fileCount, totalBytes, sortedExcluded, sortedSkipped, probe(backupRoot), drive);
    }

    /// <summary>
    /// Copies the tree to a new folder below <paramref name="backupRoot"/> and verifies it.
    /// </summary>
    /// <remarks>
    /// Cancellation leaves the partial folder <i>on disk, not verified</i> — a copy that was
    /// stopped halfway is never passed off as a backup.
    /// </remarks>
    public static BackupResult Create(string sourceRoot, string backupRoot, Action<BackupProgress>? progress = null,
        CancellationToken ct = default, Func<string, long?>? freeSpaceOf = null)
    {
        try
        {
            return CreateCore(sourceRoot, backupRoot, progress, ct, freeSpaceOf);
        }
        catch (OperationCanceledException)
        {
            // The preflight was cancelled before any folder was made.
            return new BackupResult
            {
                Succeeded = false,
                Cancelled = true,
                Errors = new[] { "The backup was stopped before it started. Nothing was changed." },
            };
        }
    }

    private static BackupResult CreateCore(string sourceRoot, string backupRoot, Action<BackupProgress>? progress,
        CancellationToken ct, Func<string, long?>? freeSpaceOf)
    {
        // These checks return a failed result before anything is read or created, so a bad
        // argument never leaves a folder behind.
        if (string.IsNullOrWhiteSpace(sourceRoot) || !Directory.Exists(sourceRoot))
        {
            return Fail("The source folder does not exist.");
        }

        if (string.IsNullOrWhiteSpace(backupRoot))
        {
            return Fail("No backup folder was given.");
        }

        string root;
        string backup;
        try
        {
            // Both paths are normalised in the same way so that the containment checks below
            // compare like with like.
            root = Path.GetFullPath(sourceRoot).TrimEnd(Path.DirectorySeparatorChar);
            backup = Path.GetFullPath(backupRoot).TrimEnd(Path.DirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Fail("The source or backup folder path is not valid.");
        }

        var rootWithSeparator = root + Path.DirectorySeparatorChar;
        var backupWithSeparator = backup + Path.DirectorySeparatorChar;
        // Appending the separator to both sides prevents false matches. For example, with root
        // C:\src\app and backup C:\src\app\bak, the backup is refused as being inside the source,
        // but a backup at C:\src\app2 does not match because C:\src\app2\ does not start with
        // C:\src\app\.
        if (backupWithSeparator.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            return Fail("The backup folder is inside the source folder. Choose a backup folder outside it.");
        }
        // This is the reverse case. With backup C:\bak and root C:\bak\proj, a copy would land
        // inside the tree being copied, so it is refused as well.
        if (rootWithSeparator.StartsWith(backupWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            return Fail("The source folder is inside the backup folder. Choose a different backup folder.");
        }

        // An OperationCanceledException thrown by the preflight leaves this method and is turned
        // into the "stopped before it started" result in Create.
        var preflight = Preflight(root, backup, freeSpaceOf, ct);
        // The preflight object rides along with the first progress report, so the caller can show
        // the counts before any byte is copied.
        progress?.Invoke(new BackupProgress(BackupStage.Preflight, 0, preflight.FileCount, $"About to copy {preflight.Describe()}.", preflight));

        // The refusal message quotes TotalBytes plus 1 MiB as the space needed.
        if (!preflight.HasEnoughSpace)
        {
            return new BackupResult
            {
                Succeeded = false,
                Preflight = preflight,
                FileCount = preflight.FileCount,
                TotalBytes = preflight.TotalBytes,
                Errors = new[]
                {
                    $"There is not enough free space on {preflight.BackupDrive} for the backup: it needs about {ByteSize.Format(preflight.TotalBytes + 1024L * 1024)}, " +
                    $"but only {ByteSize.Format(preflight.FreeBytes ?? 0)} is free. Free up space or choose another backup folder.",
                },
            };
        }

        // This is the last cancellation point before a folder is created. Cancelling here still
        // counts as "nothing was changed".
        ct.ThrowIfCancellationRequested();
        var errors = new List<string>();
        var skipped = new List<string>();
        // The manifest records the normalised root. Restore later refuses any source folder that
        // does not match it.
        var manifest = new BackupManifest { SourceRoot = root, CreatedUtc = DateTime.UtcNow };

        string backupFolder;
        string filesFolder;
        try
        {
            Directory.CreateDirectory(backup);
            // Path.GetFileName of a drive root such as C:\ is empty, so the fallback name "source"
            // is used instead.
            var safeName = Path.GetFileName(root);
            if (string.IsNullOrEmpty(safeName))
            {
                safeName = "source";
            }
            // The folder name takes the form name-yyyyMMdd-HHmmss in local time.
            var stamp = $"{safeName}-{DateTime.Now:yyyyMMdd-HHmmss}";
            backupFolder = Path.Combine(backup, stamp);
            var suffix = 2;
            // If two backups start in the same second, the loop picks the first free name by
            // appending -2, then -3, and so on. It also skips a name that is taken by a plain
            // file.
            while (Directory.Exists(backupFolder) || File.Exists(backupFolder))
            {
                backupFolder = Path.Combine(backup, $"{stamp}-{suffix}");
                suffix++;
            }
            filesFolder = Path.Combine(backupFolder, FilesFolderName);
            Directory.CreateDirectory(filesFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail($"The backup folder could not be created: {ex.Message.Trim()}");
        }

        long totalBytes = 0;
        var folders = new Stack<string>();
        folders.Push(root);
        while (folders.Count > 0)
        {
            if (ct.IsCancellationRequested)
            {
                return StoppedResult(backupFolder, manifest.Files.Count, totalBytes, preflight, skipped, copying: true);
            }
            var current = folders.Pop();

            try
            {
                // Entries are sorted so the copy order, and with it the manifest order, is the
                // same on every run.
                var entries = Directory.EnumerateFileSystemEntries(current).OrderBy(e => e, StringComparer.OrdinalIgnoreCase);

                var subfolders = new List<string>();
                foreach (var entry in entries)
                {
                    var name = Path.GetFileName(entry);
                    var relative = Path.GetRelativePath(root, entry);
                    var isFolder = Directory.Exists(entry);

                    if (PathSafety.IsReparsePoint(entry))
                    {
                        // The backup walker never follows a link into another tree, so the
                        // verification cannot accidentally cover — or miss — files outside this
                        // project.
                        skipped.Add(relative);
                        continue;
                    }
                    if (isFolder)
                    {
                        // These two names match ExcludedFolderNames, so the copy leaves out the
                        // same folders the preflight left out.
                        if (!name.Equals(".git", StringComparison.OrdinalIgnoreCase) && !name.Equals(".vs", StringComparison.OrdinalIgnoreCase))
                        {
                            subfolders.Add(entry);
                        }
                        continue;
                    }

                    // The relative path from the source is reused under the files folder, so the
                    // backup mirrors the source layout exactly.
                    var destination = Path.Combine(filesFolder, relative);
                    try
                    {
                        ct.ThrowIfCancellationRequested();
                        // CopyAndHash hashes the bytes as it writes them, so the manifest hash is
                        // taken from the same data that went into the copy.
                        var file = CopyAndHash(entry, destination, relative, ct);
                        manifest.Files.Add(file);
                        totalBytes += file.Size;
                        // Math.Max keeps the total from falling below the running count when files
                        // appear after the preflight. For example, with a preflight count of 10
                        // and an 11th file copied, the report reads "11 of 11".
                        progress?.Invoke(new BackupProgress(BackupStage.Copying, manifest.Files.Count, Math.Max(preflight.FileCount, manifest.Files.Count), $"Copying {manifest.Files.Count} of {Math.Max(preflight.FileCount, manifest.Files.Count)} files"));
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancellation in the middle of a file leaves that partial copy on disk.
                        // StoppedResult marks the whole folder as unusable.
                        return StoppedResult(backupFolder, manifest.Files.Count, totalBytes, preflight, skipped, copying: true);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        errors.Add($"{relative}: could not be copied ({ex.Message.Trim()})");
                    }
                }

                // Pushing the subfolders in reverse makes the stack pop them in sorted order. For
                // subfolders a, b, c, the pushes are c, b, a, and a is copied first.
                for (var index = subfolders.Count - 1; index >= 0; index--)
                {
                    folders.Push(subfolders[index]);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder becomes an error rather than a skip, so the backup as a
                // whole fails below.
                errors.Add($"{Path.GetRelativePath(root, current)}: the folder could not be read ({ex.Message.Trim()})");
            }
        }

        // No manifest is written for an incomplete copy. A later Verify or Restore of this folder
        // then fails with a missing manifest.
        if (errors.Count > 0)
        {
            errors.Add("The backup is incomplete, so it must not be used. Nothing in the source folder was changed.");
            return new BackupResult
            {
                Succeeded = false,
                BackupFolder = backupFolder,
                Errors = errors,
                Skipped = skipped,
                FileCount = manifest.Files.Count,
                TotalBytes = totalBytes,
            };
        }

        var manifestPath = Path.Combine(backupFolder, ManifestFileName);
        try
        {
            // The manifest is written without a UTF-8 byte order mark, with camelCase property
            // names as set in JsonOptions.
            File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, JsonOptions), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new BackupResult
            {
                Succeeded = false,
                BackupFolder = backupFolder,
                Errors = new[] { $"The backup manifest could not be written: {ex.Message.Trim()}" },
                Skipped = skipped,
                FileCount = manifest.Files.Count,
                TotalBytes = totalBytes,
            };
        }

        // Verify reads the manifest back from disk instead of reusing the object in memory, so the
        // written JSON is checked as well as the copied files.
        var verification = Verify(backupFolder, progress, ct);
        if (verification.Cancelled)
        {
            return StoppedResult(backupFolder, manifest.Files.Count, totalBytes, preflight, skipped, copying: false);
        }

        // Success depends only on verification. Skipped links are reported but do not make the
        // backup fail.
        return new BackupResult
        {
            Succeeded = verification.Verified,
            BackupFolder = backupFolder,
            FileCount = manifest.Files.Count,
            TotalBytes = totalBytes,
            ManifestPath = manifestPath,
            Verified = verification.Verified,
            Errors = verification.Errors,
            Skipped = skipped,
            Preflight = preflight,
        };
    }

    /// <summary>
    /// This is shared by cancellation during copying and during checking. The flag only chooses
    /// which stage the message names.
    /// </summary>
    private static BackupResult StoppedResult(string backupFolder, int files, long bytes, BackupPreflight preflight,
        IReadOnlyList<string> skipped, bool copying)
        => new()
        {
            Succeeded = false,
            Cancelled = true,
            BackupFolder = backupFolder,
            FileCount = files,
            TotalBytes = bytes,
            Skipped = skipped,
            Preflight = preflight,
            Errors = new[]
            {
                (copying ? "The backup was stopped while the files were copied." : "The backup was stopped while the copy was checked.")
                + " Nothing in your project was changed. The incomplete backup folder " + backupFolder
                + " was left in place; it must not be used and can be deleted.",
            },
        };

    /// <summary>Re-reads a backup and compares every file against its manifest entry.</summary>
    public static BackupVerification Verify(string backupFolder, Action<BackupProgress>? progress = null, CancellationToken ct = default)
    {
        // When ReadManifest returns null it has already added its reason to this list.
        var errors = new List<string>();
        var manifest = ReadManifest(backupFolder, errors);
        if (manifest == null)
        {
            return new BackupVerification(false, 0, errors);
        }

        var filesRoot = Path.Combine(backupFolder, FilesFolderName);
        var done = 0;
        foreach (var entry in manifest.Files)
        {
            // Cancellation returns a result instead of throwing, so CreateCore can tell it apart
            // from a failed check.
            if (ct.IsCancellationRequested)
            {
                return new BackupVerification(false, manifest.Files.Count, new[] { "The check of the backup was stopped." }) { Cancelled = true };
            }

            // The progress report is sent before the counter goes up, so the first report reads "0
            // of N".
            progress?.Invoke(new BackupProgress(BackupStage.Verifying, done, manifest.Files.Count, $"Checking every copy with SHA-256: {done} of {manifest.Files.Count}"));
            done++;

            var path = Path.Combine(filesRoot, entry.RelativePath);
            try
            {
                // Each check ends with continue or an error entry, so one bad file is reported and
                // checking goes on with the next entry.
                if (!File.Exists(path))
                {
                    errors.Add($"{entry.RelativePath}: the copy is missing from the backup");
                    continue;
                }

                // Comparing the length first finds a truncated copy without hashing the file.
                var length = new FileInfo(path).Length;
                if (length != entry.Size)
                {
                    errors.Add($"{entry.RelativePath}: the copy has {length} bytes but the manifest says {entry.Size}");
                    continue;
                }

                // Hex case is ignored. CopyAndHash writes lowercase, but a manifest edited by hand
                // may not.
                if (!string.Equals(PathSafety.Sha256HexOfFile(path), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add($"{entry.RelativePath}: the copy does not match the original (different SHA-256)");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors.Add($"{entry.RelativePath}: the copy could not be read ({ex.Message.Trim()})");
            }
        }

        if (Directory.Exists(filesRoot))
        {
            // Counting every file under the files folder catches extra files that no manifest
            // entry lists, which the per-entry loop cannot see.
            var actualCount = Directory.EnumerateFiles(filesRoot, "*", SearchOption.AllDirectories).Count();
            if (actualCount != manifest.Files.Count)
            {
                errors.Add($"The backup holds {actualCount} files but the manifest lists {manifest.Files.Count}");
            }
        }
        else
        {
            errors.Add("The backup has no files folder");
        }

        // The Verified progress stage is reported only when there are no errors at all.
        if (errors.Count == 0)
        {
            progress?.Invoke(new BackupProgress(BackupStage.Verified, manifest.Files.Count, manifest.Files.Count, $"Verified: {manifest.Files.Count} of {manifest.Files.Count} files match"));
        }

        return new BackupVerification(errors.Count == 0, manifest.Files.Count, errors);
    }

    /// <summary>
    /// Restores the named files from a backup to their locations below the source folder.
    /// The caller picks files; nothing else is touched.
    /// </summary>
    public static RestoreResult Restore(string backupFolder, string sourceRoot, IReadOnlyList<string> relativePaths)
    {
        var errors = new List<string>();
        var manifest = ReadManifest(backupFolder, errors);
        if (manifest == null)
        {
            return new RestoreResult(false, Array.Empty<string>(), errors);
        }

        // The manifest is read first, so a damaged backup is reported before the source folder is
        // looked at.
        if (string.IsNullOrWhiteSpace(sourceRoot) || !Directory.Exists(sourceRoot))
        {
            return new RestoreResult(false, Array.Empty<string>(), new[] { "The source folder does not exist." });
        }

        var root = Path.GetFullPath(sourceRoot).TrimEnd(Path.DirectorySeparatorChar);
        // The manifest is compared with the normalised current root, ignoring case, so a backup
        // can only be restored into the folder it came from.
        if (!string.Equals(root, manifest.SourceRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            return new RestoreResult(false, Array.Empty<string>(), new[] { "This backup was made from a different source folder, so nothing was restored." });
        }

        // ToDictionary throws if two manifest entries normalise to the same key.
        var byPath = manifest.Files.ToDictionary(f => ChangeSet.NormalizeRelativePath(f.RelativePath), StringComparer.OrdinalIgnoreCase);
        var requests = new List<(string Key, string Destination, byte[] Bytes)>();
        // This loop only validates and reads. No file in the source is written until every request
        // has passed.
        foreach (var given in relativePaths)
        {
            var key = ChangeSet.NormalizeRelativePath(given);
            // A path refused here, for example one that escapes the source root, is reported with
            // the resolver's own reason.
            var destination = PathSafety.ResolveRelative(sourceRoot, given, out var refusal);
            if (destination == null)
            {
                errors.Add($"{given}: {refusal}");
                continue;
            }
            // A destination reached through a symbolic link or junction is refused, so a restore
            // cannot write outside the source tree through a link.
            if (PathSafety.HasReparsePoint(sourceRoot, destination))
            {
                errors.Add($"{key}: the path goes through a symbolic link or junction");
                continue;
            }
            if (!byPath.TryGetValue(key, out var entry))
            {
                errors.Add($"{key}: this file is not in the backup");
                continue;
            }

            try
            {
                // The whole file is read into memory, and the hash is taken from those same bytes
                // before they are written back.
                var bytes = File.ReadAllBytes(Path.Combine(backupFolder, FilesFolderName, entry.RelativePath));
                if (!string.Equals(PathSafety.Sha256Hex(bytes), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add($"{key}: the copy in the backup is damaged (different SHA-256), so it was not restored");
                    continue;
                }
                requests.Add((key, destination, bytes));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors.Add($"{key}: the copy in the backup could not be read ({ex.Message.Trim()})");
            }
        }

        // A single bad request cancels the whole restore, so the source is never left with only
        // part of a requested set.
        if (errors.Count > 0)
        {
            return new RestoreResult(false, Array.Empty<string>(), errors);
        }

        var restored = new List<string>();
        // The writes happen in the order the caller gave the paths.
        foreach (var (key, destination, bytes) in requests)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // No extra backup copy of the file being overwritten is made during the restore.
                PathSafety.WriteAtomic(destination, bytes, createBackup: false);
                restored.Add(key);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errors.Add($"{key}: could not be restored ({ex.Message.Trim()})");
                // Writing stops at the first failure. Files already written stay restored and are
                // listed in the result next to the error.
                break;
            }
        }

        // Succeeded is true only when every requested file was written.
        return new RestoreResult(errors.Count == 0, restored, errors);
    }

    // ------------------------------------------------------------------
    // internals
    // ------------------------------------------------------------------

    internal static BackupManifest? ReadManifest(string backupFolder, List<string> errors)
    {
        // A null folder becomes an empty string, so a null backup folder is reported as a missing
        // manifest instead of throwing.
        var path = Path.Combine(backupFolder ?? "", ManifestFileName);
        try
        {
            if (!File.Exists(path))
            {
                errors.Add($"The backup manifest is missing: {path}");
                return null;
            }

            var manifest = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(path), JsonOptions);
            // A manifest that parses but has no source root counts as invalid, because Restore
            // needs that root to match folders.
            if (manifest == null || string.IsNullOrEmpty(manifest.SourceRoot))
            {
                errors.Add($"The backup manifest is not valid: {path}");
                return null;
            }
            return manifest;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            errors.Add($"The backup manifest could not be read: {ex.Message.Trim()}");
            return null;
        }
    }

    private static BackupManifestFile CopyAndHash(string sourceFile, string destination, string relative, CancellationToken ct)
    {
        // Parent folders are created for each file, so the walker does not have to create them
        // itself.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long size = 0;
        // FileMode.CreateNew throws an IOException if the destination already exists. CreateCore
        // records that as a copy error rather than overwriting the file.
        using (var input = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // Each chunk is hashed and written as soon as it is read, so the file is read only
            // once and memory use stays at one buffer.
            var buffer = new byte[81_920];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Cancellation is checked after each chunk, so a large file can be stopped partway
                // through.
                ct.ThrowIfCancellationRequested();
                hasher.AppendData(buffer, 0, read);
                output.Write(buffer, 0, read);
                size += read;
            }
            // Flushing to disk makes sure the bytes Verify rereads come from the device, not only
            // from the stream's buffer.
            output.Flush(flushToDisk: true);
        }

        try
        {
            // A failure to copy the timestamp is ignored and does not fail the file.
            File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(sourceFile));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // timestamps are metadata only — the hash is what guards the content
        }

        // The size is the number of bytes actually read, not the length from the preflight, so a
        // file that changed in between is recorded as it was copied.
        return new BackupManifestFile
        {
            RelativePath = relative,
            Size = size,
            Sha256 = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant(),
        };
    }

    /// <summary>
    /// A result from this helper has no backup folder set.
    /// </summary>
    private static BackupResult Fail(string error)
        => new() { Succeeded = false, Errors = new[] { error } };

    /// <summary>
    /// These options are used both for writing and for reading, so property names round-trip with
    /// the same camelCase policy.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// The preflight compares against these names ignoring case, just as CreateCore does with its
    /// own comparisons.
    /// </summary>
    private static readonly string[] ExcludedFolderNames = { ".git", ".vs" };
}
