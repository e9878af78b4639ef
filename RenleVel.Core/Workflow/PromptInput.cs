using RenleVel.Core.Garrino.Kit;

namespace RenleVel.Core.Workflow;

/// <summary>A file shown to the model, by its path in the project.</summary>
public sealed record PromptFile(string RelativePath, string Content);

/// <summary>Everything the prompt needs to be assembled.</summary>
public sealed class PromptInput
{
    public required string Request { get; init; }
    /// <summary>Project facts. Empty string means nothing to say yet.</summary>
    public string Facts { get; init; } = "";
    public IReadOnlyList<string> Answers { get; init; } = [];
    public string InspectionSummary { get; init; } = "";
    public string KitNotes { get; init; } = "";
    public IReadOnlyList<string> Instructions { get; init; } = [];
    /// <summary>The files an earlier step wrote.</summary>
    public string EarlierCode { get; init; } = "";
    /// <summary>How the kit tests this code. Empty when there is no test step.</summary>
    public string TestSetup { get; init; } = "";
    public IReadOnlyList<GarrinoReference> References { get; init; } = [];
    public IReadOnlyList<PromptFile> Files { get; init; } = [];
    public IReadOnlyList<string> NewFileExtensions { get; init; } = [];
    /// <summary>
    /// Budget defaults to PromptBuilder.DefaultBudget, so an initializer that leaves it out still
    /// gets a limit.
    /// </summary>
    public int Budget { get; init; } = PromptBuilder.DefaultBudget;
}

/// <summary>
/// Kind reuses DisclosedFileKind from the kit, so an item is classed with the same kinds the kit
/// uses.
/// </summary>
public sealed record PromptItem(DisclosedFileKind Kind, string Name, string Text);

public sealed record PromptResult
{
    public bool Ok { get; init; }
    public IReadOnlyList<PromptItem> Items { get; init; } = [];
    /// <summary>Why nothing was built, in the engine's own vocabulary.</summary>
    public string? Problem { get; init; }
    public string SystemPrompt { get; init; } = "";
    public string UserMessage { get; init; } = "";
    public IReadOnlyList<string> Citations { get; init; } = [];
    public int ReferenceChars { get; init; }
    public int SourceChars { get; init; }
    public IReadOnlyList<string> ShortenedReferences { get; init; } = [];
    public IReadOnlyList<string> DroppedReferences { get; init; } = [];
    /// <summary>Both halves together, for "how big is this prompt and what did we put in it."</summary>
    public int TotalChars => SystemPrompt.Length + UserMessage.Length;

    /// <summary>
    /// Only Ok and Problem are set, so every list is empty and TotalChars is 0 for a refused
    /// result.
    /// </summary>
    public static PromptResult Refused(string problem) => new() { Ok = false, Problem = problem };
}
