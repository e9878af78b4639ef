using System.ComponentModel;
using System.Text.Json.Serialization;

namespace RenleVel.Mcp;

/// <summary>
/// One answered decision: send either the value of the option the vendor
/// picked or, when use_default is true, no value at all.
/// </summary>
public sealed class AnswerItem
{
    /// <summary>
    /// Defaults to an empty string, so an answer that leaves out id still yields a non-null Id.
    /// </summary>
    [JsonPropertyName("id")]
    [Description("The id of the question, as listed in the questions. For the build-failed step it is \"build-failed\"; for the question about created files it is \"confirm-delete\".")]
    public string Id { get; set; } = "";

    /// <summary>
    /// Holds an option id such as fix or yes, not the option's display text.
    /// </summary>
    [JsonPropertyName("value")]
    [Description("The id of the option the vendor chose (for \"build-failed\": fix, build_again, rollback or keep; for \"confirm-delete\": yes or no). Leave out when use_default is true or when the question takes only typed text.")]
    public string? Value { get; set; }

    [JsonPropertyName("text")]
    [Description("The text the vendor typed, when the question or the chosen option asks for text (a number, a folder, a name).")]
    public string? Text { get; set; }

    /// <summary>
    /// False when omitted, so an answer without use_default is read as carrying its own value or
    /// text.
    /// </summary>
    [JsonPropertyName("use_default")]
    [Description("True only when the vendor accepted the suggested answer of this question.")]
    public bool UseDefault { get; set; }
}
