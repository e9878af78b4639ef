namespace RenleVel.App.ViewModels;

/// <summary>Where one row of the back-up-and-apply page stands.</summary>
public enum RowState
{
    Waiting,
    Working,
    Done,
    Failed,
}

/// <summary>Where the build of step 6 stands. A new build page is running.</summary>
public enum BuildState
{
    /// <summary>
    /// Running is the first member, so default(BuildState) is Running, as the summary says.
    /// </summary>
    Running,
    Failed,
    Stopped,
    Passed,
    Partial,
    NotAvailable,
}

/// <summary>How a run ended before anything in the project was changed.</summary>
public enum EndKind
{
    Failed,
    Declined,
    Unsupported,
    Stopped,
}

/// <summary>What one line of a shown diff is.</summary>
public enum DiffKind
{
    Context,
    Add,
    Remove,
    Hunk,
    Info,
}

/// <summary>The answer of the rollback confirmation.</summary>
public enum RollbackChoice
{
    /// <summary>
    /// None is the default value and stands for no answer given yet.
    /// </summary>
    None,
    KeepCreated,
    DeleteCreated,
}
