namespace RenleVel.Service;

/// <summary>What became of a decision handed to the <see cref="ApprovalGate"/>.</summary>
internal enum DecisionResult
{
    /// <summary>The waiting run took it.</summary>
    Accepted,

    /// <summary>The run waits for no plan decision now.</summary>
    NoPlanPending,

    /// <summary>The run waits for another plan than the one decided.</summary>
    StalePlan,

    /// <summary>No live run has this id.</summary>
    UnknownRun,
}
