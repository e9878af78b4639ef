namespace RenleVel.Core.Workflow;

/// <summary>
/// One answer a recommended configuration step offers for a question it asks.
/// </summary>
/// <param name="Id">A stable identifier for this option.</param>
/// <param name="Label">What the option button shows.</param>
/// <param name="Description">A longer plain sentence describing what choosing this does.</param>
/// <param name="Citation">Which knowledge-base source recommended this option, or null when it did not come from the knowledge base.</param>
/// <param name="RequiresFreeText">True when this option needs its free-text box filled in before it can be chosen (e.g. a folder path).</param>
/// <param name="Validation">What the free-text box must pass; null for an answer that needs no check beyond not being empty.</param>
/// <param name="Suggested">True when the front end should mark this option as the recommended choice.</param>
/// <param name="SuggestedReason">A short phrase saying why <paramref name="Suggested"/> is true.</param>
/// <param name="Enabled">False when this option cannot be chosen.</param>
/// <param name="DisabledReason">Why <paramref name="Enabled"/> is false.</param>
/// <param name="Badge">A short tag shown next to this option's label, or null.</param>
public sealed record QuestionOption(
    string Id,
    string Label,
    string Description = "",
    string? Citation = null,
    bool RequiresFreeText = false,
    AnswerValidation? Validation = null,
    bool Suggested = false,
    string? SuggestedReason = null,
    bool Enabled = true,
    string? DisabledReason = null,
    string? Badge = null);
