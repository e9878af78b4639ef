using System.Text.Json;
using RenleVel.Core.Planning;

namespace RenleVel.Core.Workflow;

public sealed record AiPlanContext
{
    /// <summary>
    /// Only SourceRoot must be set at init. Every list defaults to empty rather than null.
    /// </summary>
    public required string SourceRoot { get; init; }

    public IReadOnlyCollection<string> ModifiableFiles { get; init; } =
        Array.Empty<string>();

    public IReadOnlyCollection<string> NewFileExtensions { get; init; } =
        Array.Empty<string>();

    public IReadOnlyCollection<string> ReservedPaths { get; init; } =
        Array.Empty<string>();

    public IReadOnlyCollection<string> SuppliedCitations { get; init; } =
        Array.Empty<string>();

    public string FallbackCitation { get; init; } = "";
}

public sealed record AiPlan(
    string Summary,
    IReadOnlyList<FileEdit> Edits,
    IReadOnlyList<string> ProjectNotes,
    string Verification,
    string TestingWithKey,
    string TestingWithoutKey);

public sealed record AiPlanParseResult(
    AiPlan? Plan,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// A parsed plan with any error is still invalid. Warnings alone never make it invalid.
    /// </summary>
    public bool IsValid => Plan is not null && Errors.Count == 0;
}
