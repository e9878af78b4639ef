namespace RenleVel.Core.Inspection;

/// <summary>The Git operations the assistant uses.</summary>
public interface IGitClient
{
    /// <summary>The Git state of <paramref name="folder"/>; never throws for a folder outside a repository.</summary>
    GitStatus GetStatus(string folder);

    /// <summary>
    /// Commits on the current branch of the repository of <paramref name="folder"/>, first staging every change when
    /// <paramref name="stageAll"/>; the commit is made even when nothing changed. Returns the new commit's hash, or
    /// null with the reason in <paramref name="error"/>.
    /// </summary>
    string? Commit(string folder, string message, bool stageAll, out string? error);

    /// <summary>
    /// Puts <paramref name="paths"/> (relative to <paramref name="folder"/>) back to their content in
    /// <paramref name="commitHash"/>. Returns null when done, else why not; then no file was restored.
    /// </summary>
    string? RestoreFiles(string folder, string commitHash, IReadOnlyList<string> paths);
}
