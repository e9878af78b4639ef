using RenleVel.Core.Inspection;

namespace RenleVel.Core.Safety;

/// <summary>The snapshot commit made before any file is changed.</summary>
public sealed class GitSafetyStep(IGitClient git)
{
    private readonly IGitClient _git = git;

    /// <summary>Commits on the current branch; the record is made with <see cref="SafetyRecord.ForCommit"/>.</summary>
    /// <remarks>The commit is made even when nothing changed: it is the restore point the record names.</remarks>
    public SafetyStepResult Run(GitStatus status, string? message, UncommittedChangesHandling handling, string sourceFolder)
    {
        // The root goes into the safety record, so an empty root is refused like a folder outside
        // a repository.
        if (!status.IsRepository || string.IsNullOrEmpty(status.RepositoryRoot))
        {
            return SafetyStepResult.Failure(status.Error is null
                ? "The folder is not a git repository, so no snapshot commit can be made."
                : $"git cannot be used for this folder ({status.Error.Trim()}), so no snapshot commit can be made.");
        }

        // Abort stops here, before git is called, so no commit is made.
        if (status.HasUncommittedChanges && handling == UncommittedChangesHandling.Abort)
        {
            return SafetyStepResult.Failure(
                $"The repository has uncommitted changes ({status.ChangedFiles.Count} file(s)) and you chose not to include them "
                + "in the snapshot commit, so no commit was made. Commit or stash your work first.");
        }

        // A blank message falls back to the generic snapshot text.
        var text = string.IsNullOrWhiteSpace(message) ? CommitMessages.Build(Requests.IntegrationTask.None, descriptive: false) : message;
        // The flag decides whether uncommitted changes go into the commit; a null hash means git
        // failed, with the reason in error.
        var hash = _git.Commit(sourceFolder, text, handling == UncommittedChangesHandling.IncludeInSnapshot, out var error);
        if (hash is null)
        {
            return SafetyStepResult.Failure($"The snapshot commit could not be made: {error}");
        }

        // git names a detached HEAD "HEAD"; the record keeps no branch then.
        var branch = status.Branch is null or "HEAD" ? "" : status.Branch;
        return SafetyStepResult.Success(SafetyRecord.ForCommit(sourceFolder, status.RepositoryRoot, hash, branch));
    }
}
