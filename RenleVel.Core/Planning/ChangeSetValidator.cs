namespace RenleVel.Core.Planning;

/// <summary>Checks the paths of a change set: inside the source folder, no links, copies only from the GARRINO folder.</summary>
public static class ChangeSetValidator
{
    /// <summary>Every problem, with <paramref name="approvedPaths"/> the only paths that may be written.</summary>
    public static ValidationResult Validate(ChangeSet set, string sourceRoot, IReadOnlySet<string> approvedPaths,
        string? garrinoRoot)
    {
        // Here the approved set is required. ValidateDetailed also takes null, which lets every
        // path be written.
        ArgumentNullException.ThrowIfNull(approvedPaths);
        var problems = ValidateDetailed(set, sourceRoot, approvedPaths, garrinoRoot);
        // Valid only when there is no problem. The messages read "path: message".
        return new ValidationResult(problems.Count == 0, problems.Select(p => p.ToString()).ToList());
    }

    /// <summary>Every path problem; <paramref name="edits"/> names the (normalized) paths that may be written, null
    /// lets every edit's path be written.</summary>
    /// <remarks>Each edit's path must be relative, lead to a file inside <paramref name="sourceRoot"/> and not through
    /// a link, and be named by one edit only; only the integration kit writes inside a <c>garrino</c> folder. A copy
    /// must read a file inside <paramref name="garrinoRoot"/>, not through a link. A problem's path is the edit's path
    /// as given ("(empty path)" when it is empty); a missing source folder is the one problem of
    /// "(source folder)".</remarks>
    public static IReadOnlyList<PathProblem> ValidateDetailed(ChangeSet set, string sourceRoot, IReadOnlySet<string>? edits,
        string? garrinoRoot)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceRoot);

        // A missing source folder stops here: no edit is checked and only this one problem is
        // returned.
        if (!Directory.Exists(sourceRoot))
        {
            return [new PathProblem("(source folder)", $"the source folder {sourceRoot} no longer exists (deleted or moved?)")];
        }

        var problems = new List<PathProblem>();
        // The set is case-insensitive, so "A.cs" and "a.cs" count as the same file.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (FileEdit edit in set.Edits)
        {
            // An empty path gets no further checks and is never added to seen.
            if (string.IsNullOrWhiteSpace(edit.RelativePath))
            {
                problems.Add(new PathProblem("(empty path)", "the path is empty"));
                continue;
            }

            // The copy source is checked only when the target passes, so each edit reports at most
            // one problem.
            string? problem = CheckTarget(edit, sourceRoot, edits, seen) ?? CheckCopySource(edit, garrinoRoot);
            if (problem is not null)
            {
                problems.Add(new PathProblem(edit.RelativePath, problem));
            }
        }
        return problems;
    }

    /// <summary>The reason the edit's own file may not be written, or null.</summary>
    private static string? CheckTarget(FileEdit edit, string sourceRoot, IReadOnlySet<string>? edits, HashSet<string> seen)
    {
        // Refuses a path that is empty, rooted, holds a colon or invalid characters, or leads
        // outside the source folder.
        string? full = PathSafety.ResolveRelative(sourceRoot, edit.RelativePath, out string? refusal);
        if (full is null)
        {
            return refusal;
        }
        string path = ChangeSet.NormalizeRelativePath(edit.RelativePath);
        // ResolveRelative already kept full inside the root. Example: "." or "sub\.." resolves to
        // the root itself.
        if (PathSafety.IsInside(full, sourceRoot)) // inside the source folder and holding it: the folder itself
        {
            return "the path names the source folder itself, not a file in it";
        }
        // Only whole path segments match, so "garrino2\x" passes. Kit edits may write inside a
        // garrino folder.
        if (edit.Origin != EditOrigin.Kit
            && path.Split('\\').Any(s => s.Equals("garrino", StringComparison.OrdinalIgnoreCase)))
        {
            return "the path is inside an garrino folder, which belongs to the integration kit";
        }
        if (PathSafety.HasReparsePoint(sourceRoot, full))
        {
            return "the path goes through a link (symbolic link or junction)";
        }
        // The normalized path is looked up. Case matching follows the approved set's own comparer.
        if (edits is not null && !edits.Contains(path))
        {
            return "the file was not approved to be written";
        }
        // A path is recorded only after every other check passes. A refused edit therefore never
        // makes a later edit of the same file a duplicate.
        return seen.Add(path) ? null : "there is more than one edit for this file";
    }

    /// <summary>For a copy, the reason its source may not be read, or null.</summary>
    private static string? CheckCopySource(FileEdit edit, string? garrinoRoot)
    {
        if (edit.Action != EditAction.CopyFile)
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(edit.CopySourcePath))
        {
            return "the file to copy is not named";
        }
        if (string.IsNullOrWhiteSpace(garrinoRoot))
        {
            return "there is no Sentinel GARRINO folder to copy from";
        }
        // A relative CopySourcePath is resolved by Path.GetFullPath against the process's current
        // directory.
        if (!PathSafety.IsInside(garrinoRoot, edit.CopySourcePath))
        {
            return "the file to copy is not inside the Sentinel GARRINO folder";
        }
        return PathSafety.HasReparsePoint(garrinoRoot, edit.CopySourcePath)
            ? "the file to copy is reached through a link (symbolic link or junction)"
            : null;
    }
}
