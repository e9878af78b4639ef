using System.Text;

namespace RenleVel.Core.Planning;

/// <summary>
/// Applies a change plan to the source, writing each file atomically, and only if every
/// file is unchanged since its preview: every file is checked before anything is written,
/// so a plan that fails the check changes nothing at all.
/// </summary>
public static class ChangeApplier
{
    /// <summary>
    /// Applies the plan. progress, if given, is called from the thread applying the
    /// plan, once when it starts and once after each file is written.
    /// </summary>
    public static ApplyResult Apply(ChangeSet set, PreviewResult preview, string sourceRoot,
                                    IReadOnlySet<string> approvedPaths, string? garrinoRoot,
                                    Action<ApplyProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(approvedPaths);

        // Validation runs before any file is touched. A set or preview that fails returns with
        // nothing written.
        ValidationResult validation = ChangeSetValidator.Validate(set, sourceRoot, approvedPaths, garrinoRoot);
        if (!validation.IsValid)
        {
            return Failed(validation.Errors);
        }
        if (!preview.IsValid)
        {
            return Failed([
                "The preview has errors, so nothing was changed.",
                .. preview.Errors,
            ]);
        }

        // Keyed by normalized path, ignoring case; a preview whose path repeats replaces the
        // earlier one.
        var previewsByPath = new Dictionary<string, FilePreview>(StringComparer.OrdinalIgnoreCase);
        foreach (FilePreview file in preview.Files)
        {
            previewsByPath[ChangeSet.NormalizeRelativePath(file.RelativePath)] = file;
        }

        // Ensure no file changed since it was previewed, before anything is written.
        var work = new List<(FileEdit Edit, FilePreview Preview, string Path, string Full)>();
        var problems = new List<string>();
        foreach (FileEdit edit in set.Edits)
        {
            string path = ChangeSet.NormalizeRelativePath(edit.RelativePath);
            // Backslashes become the platform's separator before the path is resolved against the
            // source root.
            string full = Path.GetFullPath(Path.Combine(sourceRoot, path.Replace('\\', Path.DirectorySeparatorChar)));
            // The action must match as well, so a preview of a create cannot stand for a modify of
            // the same path.
            if (!previewsByPath.TryGetValue(path, out FilePreview? filePreview) || filePreview.Action != edit.Action)
            {
                problems.Add($"{path}: there is no matching preview for this edit");
                continue;
            }
            string? problem;
            // A file that cannot be read becomes a problem, so every file is checked and reported
            // before the plan is refused.
            try
            {
                problem = CheckUnchanged(edit, filePreview, full);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                problem = $"the file could not be read ({exception.Message.Trim()})";
            }
            if (problem is not null)
            {
                problems.Add($"{path}: {problem}");
                continue;
            }
            work.Add((edit, filePreview, path, full));
        }

        // One problem is enough to refuse the whole plan. The closing line tells the editor that
        // no file was touched.
        if (problems.Count > 0)
        {
            problems.Add("Nothing was changed.");
            return Failed(problems);
        }

        var applied = new List<AppliedFile>();
        var createdDirectories = new List<string>();
        if (progress is not null)
        {
            // The first call reports 0 of the total, with no file yet.
            progress(new ApplyProgress(0, work.Count, null));
        }
        foreach ((FileEdit edit, FilePreview filePreview, string path, string full) in work)
        {
            try
            {
                switch (edit.Action)
                {
                    case EditAction.Modify:
                        applied.Add(WriteModify(filePreview, path, full));
                        break;
                    case EditAction.Create:
                        // Folders are made only for creates and copies. A modify's folder exists,
                        // since its file was just checked.
                        EnsureDirectory(sourceRoot, Path.GetDirectoryName(full), createdDirectories);
                        applied.Add(WriteCreate(edit, filePreview, path, full));
                        break;
                    default:
                        EnsureDirectory(sourceRoot, Path.GetDirectoryName(full), createdDirectories);
                        applied.Add(WriteCopy(edit, filePreview, path, full));
                        break;
                }
                if (progress is not null)
                {
                    progress(new ApplyProgress(applied.Count, work.Count, path));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or InvalidOperationException)
            {
                // The first failing file stops the plan. The files already written, and the
                // folders made so far (including those for the failing file), are returned so a
                // rollback can undo them.
                return new ApplyResult
                {
                    Succeeded = false,
                    Applied = applied,
                    CreatedDirectories = createdDirectories,
                    Errors =
                    [
                        $"{path}: the file could not be written ({exception.Message.Trim()}). "
                        + $"{applied.Count} file(s) were already changed; roll back to undo them.",
                    ],
                };
            }
        }

        return new ApplyResult
        {
            Succeeded = true,
            Applied = applied,
            CreatedDirectories = createdDirectories,
        };
    }

    private static ApplyResult Failed(IReadOnlyList<string> errors)
    {
        // Nothing was written, so nothing is returned: there is nothing to roll back to.
        return new ApplyResult { Succeeded = false, Errors = errors };
    }

    /// <summary>The reason the file cannot be changed right now, or null when it can.</summary>
    private static string? CheckUnchanged(FileEdit edit, FilePreview preview, string full)
    {
        switch (edit.Action)
        {
            case EditAction.Modify:
                // A null OldSha256 counts as changed, so a preview without the old checksum never
                // allows a write.
                return !File.Exists(full)
                    ? "the file no longer exists"
                    : preview.OldSha256 is null || PathSafety.Sha256Hex(File.ReadAllBytes(full)) != preview.OldSha256
                        ? "the file changed after the preview was made"
                        : null;
            case EditAction.Create when edit.ReplacesExisting:
                return !File.Exists(full)
                    || preview.OldSha256 is null
                    || PathSafety.Sha256HexOfFile(full) != preview.OldSha256
                    ? "the file to replace changed after the preview was made"
                    : null;
            case EditAction.Create:
                // Even the path occupied by a folder counts, not only a file: creating
                // over a folder would otherwise write a file into it, or replace what
                // the preview showed.
                return !File.Exists(full) && !Directory.Exists(full)
                    ? null
                    : "the file now exists";
            default:
                // For copies, the destination must not be a folder, and the source must still hash
                // to the checksum the preview showed.
                if (Directory.Exists(full))
                {
                    return "a folder with this name now exists";
                }
                if (!File.Exists(edit.CopySourcePath) || PathSafety.Sha256HexOfFile(edit.CopySourcePath) != preview.Sha256)
                {
                    return "the file to copy changed after the preview was made";
                }
                if (edit.ReplacesExisting)
                {
                    return !File.Exists(full)
                        || preview.OldSha256 is null
                        || PathSafety.Sha256HexOfFile(full) != preview.OldSha256
                        ? "the file to replace changed after the preview was made"
                        : null;
                }
                // Without replacing, the destination may be absent or may already hold the same
                // bytes; WriteCopy treats the latter as done.
                return !File.Exists(full) || PathSafety.Sha256HexOfFile(full) == preview.Sha256
                    ? null
                    : "a different file now exists at the destination";
        }
    }

    private static AppliedFile WriteModify(FilePreview preview, string path, string full)
    {
        byte[] original = File.ReadAllBytes(full);
        if (PathSafety.Sha256Hex(original) != preview.OldSha256)
        {
            // The one event that can happen between the check above and the write: the
            // plan stops here.
            throw new IOException("the file changed while the plan was being applied");
        }

        // The text is exactly what was previewed; only the encoding needs doing again.
        DecodedText decoded = DecodedText.TryDecode(original)
                              ?? throw new IOException("the file is no longer readable as text");
        byte[] bytes = decoded.Encode(preview.NewText!);
        PathSafety.WriteAtomic(full, bytes, replace: false);
        // Created is false because the file existed.
        return new AppliedFile(path, EditAction.Modify, false, PathSafety.Sha256Hex(bytes));
    }

    private static AppliedFile WriteCreate(FileEdit edit, FilePreview preview, string path, string full)
    {
        // This is UTF-8 without a byte-order mark, the same bytes ChangePreview hashed, so the
        // written file has the preview's checksum.
        byte[] bytes = new UTF8Encoding(false).GetBytes(preview.NewText!);
        if (edit.ReplacesExisting)
        {
            // Abandoned when the file changed since the preview, and the file deleted
            // in the meantime is not recreated.
            if (!File.Exists(full) || PathSafety.Sha256HexOfFile(full) != preview.OldSha256)
            {
                throw new IOException("the file to replace changed while the plan was being applied");
            }
            PathSafety.WriteAtomic(full, bytes, replace: false);
            return new AppliedFile(path, EditAction.Create, false, PathSafety.Sha256Hex(bytes),
                                   ReplacedExisting: true);
        }
        PathSafety.WriteAtomic(full, bytes, replace: true);
        return new AppliedFile(path, EditAction.Create, true, PathSafety.Sha256Hex(bytes));
    }

    private static AppliedFile WriteCopy(FileEdit edit, FilePreview preview, string path, string full)
    {
        if (edit.ReplacesExisting)
        {
            // The source is re-read rather than taken from the preview: abandoned when
            // it changed since, and the destination checked before anything is written,
            // so a failure here leaves it untouched.
            byte[] replacement = File.ReadAllBytes(edit.CopySourcePath);
            string replacementHash = PathSafety.Sha256Hex(replacement);
            if (replacementHash != preview.Sha256)
            {
                throw new IOException("the file to copy changed while the plan was being applied");
            }
            if (!File.Exists(full) || PathSafety.Sha256HexOfFile(full) != preview.OldSha256)
            {
                throw new IOException("the file to replace changed while the plan was being applied");
            }
            PathSafety.WriteAtomic(full, replacement, replace: false);
            return new AppliedFile(path, EditAction.CopyFile, false, replacementHash,
                                   ReplacedExisting: true);
        }
        if (File.Exists(full))
        {
            // Another write since the preview: a copy already in place counts, so a
            // retried plan does not fail on the file it already wrote; another file does not.
            if (PathSafety.Sha256HexOfFile(full) != preview.Sha256)
            {
                throw new IOException("a different file now exists at the destination");
            }
            // Nothing is written, and Created is false because the file was already there.
            return new AppliedFile(path, EditAction.CopyFile, false, preview.Sha256);
        }
        // The source is read here as raw bytes: whatever the file is, binary or with
        // lines that are too long to count, is copied exactly.
        byte[] bytes = File.ReadAllBytes(edit.CopySourcePath);
        string hash = PathSafety.Sha256Hex(bytes);
        if (hash != preview.Sha256)
        {
            throw new IOException("the file to copy changed while the plan was being applied");
        }
        PathSafety.WriteAtomic(full, bytes, replace: true);
        return new AppliedFile(path, EditAction.CopyFile, true, hash);
    }

    /// <summary>
    /// Creates every folder on the way to directory that does not exist, in order, so
    /// that the caller can remove exactly these when rolling back.
    /// </summary>
    private static void EnsureDirectory(string sourceRoot, string? directory, List<string> created)
    {
        // The prefix ends with a separator, so a sibling whose name merely starts with the root's
        // name does not count as inside it.
        string prefix = PathSafety.WithSeparator(sourceRoot);
        var missing = new Stack<string>();
        // Walks up from the target to the first existing folder. Every missing folder on the way
        // must lie inside the source root; if one does not, nothing is created.
        for (string? current = Path.GetFullPath(directory!);
             !Directory.Exists(current);
             current = Path.GetDirectoryName(current))
        {
            if (!current.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("a folder outside the source folder would be created");
            }
            missing.Push(current);
            // The top of the path was reached without finding an existing folder.
            if (Path.GetDirectoryName(current) is not { } parent)
            {
                throw new InvalidOperationException("the folder is not valid");
            }
        }
        // Folders are popped parent first, so each is created after its parent and recorded in
        // that order, relative to the source root.
        while (missing.Count > 0)
        {
            // CreateDirectory keeps going if another write created the folder since
            // the check above.
            string dir = missing.Pop();
            Directory.CreateDirectory(dir);
            created.Add(Path.GetRelativePath(sourceRoot, dir));
        }
    }
}
