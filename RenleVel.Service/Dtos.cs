/*
 * Immutable records that carry build results, build failures, delete confirmations, changed files
 * and environment problems, each compared by value rather than by reference.
 */
using RenleVel.Core;

namespace RenleVel.Service;

public sealed record EnvironmentProblemInfo(string Code, string Title, string Advice);

/// <summary>
/// Summary and EnvironmentProblem are nullable, so a failure can be reported without either.
/// </summary>
public sealed record BuildFailedInfo(
    string QuestionId,
    string Kind,
    bool Stopped,
    string? Summary,
    IReadOnlyList<FailedStepInfo> FailedSteps,
    EnvironmentProblemInfo? EnvironmentProblem,
    IReadOnlyList<ChoiceInfo> Choices);

public sealed record ConfirmDeleteInfo(
    string QuestionId,
    IReadOnlyList<string> Files,
    IReadOnlyList<ChoiceInfo> Choices);

public sealed record ChangedFileInfo(string Path, string Action, string Origin);

public sealed record BuildInfo(string Kind, bool Succeeded, string Summary, string? TestsDescription);
