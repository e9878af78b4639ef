using System.Text.Json;

namespace RenleVel.Core.Workflow;

/// <summary>
/// A question the interview puts to the user before any command is generated.
/// </summary>
public sealed record Question(
    string Id,
    string Topic,
    string Text,
    IReadOnlyList<QuestionOption> Options,
    string? DefaultOptionId = null,
    bool AllowFreeText = false,
    string? FreeTextLabel = null,
    AnswerValidation? Validation = null,
    string? Problem = null);

/// <summary>A user's response to a <see cref="Question"/>.</summary>
public sealed record Answer(
    string QuestionId,
    string? OptionId = null,
    string? FreeText = null);

/// <summary>A file the run is about to send to the backend.</summary>
/// <param name="RelativePath">Path relative to the workspace; forward slashes, no drive, no traversal.</param>
/// <param name="Bytes">Size of the file as read before any truncation.</param>
public sealed record DisclosedFile(
    string RelativePath,
    long Bytes)
{
    /// <summary>What was judged to dominate the file.</summary>
    public DisclosedFileKind Kind { get; init; }

    /// <summary>Why the file is being sent, or why it is not being sent.</summary>
    public string Reason { get; init; } = "";

    /// <summary>Number of lines the preview carries, after truncation.</summary>
    public int Lines { get; init; }

    /// <summary>Content truncated to 16&#160;KiB on a line boundary; <c>""</c> for an excluded file.</summary>
    public string PreviewText { get; init; } = "";
}

/// <summary>Everything a run is about to disclose, before anything is sent.</summary>
public sealed record Disclosure
{
    /// <summary>The fixed honest sentence case 6 shows.</summary>
    public const string NeverText =
        "Vendor code, master key data, passwords and API keys are never sent.";

    /// <summary>Id of the backend the run would call.</summary>
    public required string BackendId { get; init; }

    /// <summary>Display name shown to the user.</summary>
    public required string BackendDisplayName { get; init; }

    /// <summary>Model the call is made with.</summary>
    public required string Model { get; init; }

    /// <summary>The exact ordered file list.</summary>
    public IReadOnlyList<DisclosedFile> Files { get; init; } = [];

    /// <summary>Bundled GARRINO material that would accompany the request.</summary>
    public IReadOnlyList<string> GarrinoMaterial { get; init; } = [];

    /// <summary>The fixed honest sentence.</summary>
    public string Never { get; init; } = NeverText;

    /// <summary>"endpoint · proof channel" exactly as the preview and the run receipt show it.</summary>
    public string? BackendAddress { get; init; }

    /// <summary>Either a "keeps inputs" phrase or an "uploads inputs" phrase; empty when not set.</summary>
    public string? DataPolicy { get; init; } = "";

    /// <summary>The run budget; <c>0</c> means no caller-supplied budget.</summary>
    public int EstimatedTokens { get; init; }

    /// <summary>
    /// Exactly what nothing will be sent for: workspace-relative paths only, never file bodies.
    /// </summary>
    public IReadOnlyList<string> StaysLocal { get; init; } = [];

    /// <summary>The one fixed sentence 6/7 repeats verbatim; empty where 6/7 is not this run's page.</summary>
    public string? EffectSentence { get; init; } = "";
}
