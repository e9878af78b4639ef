/*
 * Immutable records carry plan review details, the outcome of opening a review, waiting status,
 * selectable choices and a failed step's result. Value equality comes from the record
 * declarations. The init-only review properties can be set in an object initializer or a
 * with-expression after the plan details are built.
 */
using System.Collections.Generic;

namespace RenleVel.Service;

public sealed record PlanReviewInfo(
    string PlanId,
    string Kind,
    int Revision,
    int RepairAttempt,
    string Summary,
    IReadOnlyList<PlanFileInfo> Files,
    IReadOnlyList<string> ProjectChanges,
    IReadOnlyList<string> Citations,
    string Verification,
    string SafetyStep,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> ChangedSinceLast,
    string EffectSentence)
{
    public bool ReviewOpened { get; init; }
    /// <summary>
    /// Defaults to an empty string so the description is non-null even when no review was opened.
    /// </summary>
    public string ReviewDescription { get; init; } = "";
    public string? ReviewProblem { get; init; }
}

public sealed record ReviewOpenInfo(
    string RunId,
    bool Opened,
    string Description,
    string? Problem = null);

public sealed record WaitingInfo(
    string PlanId,
    string Summary,
    double WaitedSeconds,
    string Message);

public sealed record ChoiceInfo(
    string Id,
    string Label,
    string Description);

public sealed record FailedStepInfo(
    string Description,
    int ExitCode,
    bool TimedOut,
    string OutputTail);
