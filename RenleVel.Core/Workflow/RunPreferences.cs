using System.Text.Json;
using System.Text.Json.Serialization;
using RenleVel.Core.Inspection;

namespace RenleVel.Core.Workflow;

/// <summary>
/// Host defaults for a run. A null member means the run decides or asks.
/// </summary>
public sealed record RunPreferences
{
    /// <summary>How changes should be protected before they are made.</summary>
    public SafetyPreference Safety { get; init; } = SafetyPreference.ChooseEachTime;

    /// <summary>The project to work around, or <c>null</c> to ask each run.</summary>
    public string? SourceFolder { get; init; }

    /// <summary>
    /// When set, it must name a registered backend, or the run fails before anything is sent.
    /// </summary>
    public string? BackendId { get; init; }

    public string? Model { get; init; }

    public string? Effort { get; init; }

    /// <summary>Questions to ask per batch when a few at a time are offered.</summary>
    public const int DefaultQuestionBatchSize = 3;

    /// <summary>
    /// Clamped to 1..10 where the run reads it, so 0 gives 1 and 25 gives 10.
    /// </summary>
    public int QuestionBatchSize { get; init; } = DefaultQuestionBatchSize;

    /// <summary>The common case: ask where the project is, choose safety each run.</summary>
    public static RunPreferences Default { get; } = new();
}
