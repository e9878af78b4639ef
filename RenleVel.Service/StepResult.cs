using System.Collections.Generic;

namespace RenleVel.Service;

/// <summary>
/// One run step's result: the run id, how the step ended and where the run goes
/// next. Exactly the matching nested block is non-null for the step kind:
/// Planning → <c>Events</c>; <c>Disclosure</c> → <c>Disclosure</c>; Questions → <c>Questions</c>;
/// plan stages → <c>PlanRequest</c> / <c>PlanReview</c>; BuildLoop → <c>Events</c> / <c>Waiting</c> /
/// <c>BuildFailed</c>; <c>ConfirmDelete</c> → <c>ConfirmDelete</c>;
/// Done / Stopped / ReportOnly / Blocked → <c>Outcome</c>.
/// </summary>
public sealed record StepResult
{
    /// <summary>The run's id (the session folder name).</summary>
    public required string RunId { get; init; }

    /// <summary>The step the run completed and how it ended.</summary>
    public required StepKind Step { get; init; }

    /// <summary>What the client (Claude Code) does next.</summary>
    public required string NextAction { get; init; }

    /// <summary>The failure message — on a <c>Blocked</c> step result, or a broken <c>Waiting</c> input.</summary>
    public string? Error { get; init; }

    /// <summary>The run's event log so far — a previous step's events first, then this one's.</summary>
    public IReadOnlyList<StepEvent> Events { get; init; } = System.Array.Empty<StepEvent>();

    /// <summary>What the run found — only on <c>Disclosure</c>.</summary>
    public DisclosureInfo? Disclosure { get; init; }

    /// <summary>The questions — only on <c>Questions</c>.</summary>
    public IReadOnlyList<QuestionInfo>? Questions { get; init; }

    /// <summary>The planning request for the engine agent — only on the style-plan and task-plan steps.</summary>
    public PlanRequestInfo? PlanRequest { get; init; }

    /// <summary>Plan review — only on <c>PlanReview</c>.</summary>
    public PlanReviewInfo? PlanReview { get; init; }

    /// <summary>The stop waiting on the user — only when a build-loop step ends Waiting.</summary>
    public WaitingInfo? Waiting { get; init; }

    /// <summary>Why the build failed — only on <c>ConfirmDelete</c> over a failed gate.</summary>
    public BuildFailedInfo? BuildFailed { get; init; }

    /// <summary>The delete awaiting confirmation — only on <c>ConfirmDelete</c>.</summary>
    public ConfirmDeleteInfo? ConfirmDelete { get; init; }

    /// <summary>The run's outcome — on Done / Stopped / ReportOnly / Blocked.</summary>
    public OutcomeInfo? Outcome { get; init; }

    /// <summary>True on every final step kind.</summary>
    public bool IsFinal => Step is
        StepKind.Completed or StepKind.Declined or StepKind.Unsupported or StepKind.Cancelled or StepKind.Failed or StepKind.ConfirmDelete;
}
