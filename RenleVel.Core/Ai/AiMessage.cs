namespace RenleVel.Core.Ai;

/// <summary>
/// Only two roles exist, so no message can carry a system turn.
/// </summary>
public enum AiRole
{
    User,
    Assistant,
}

/// <summary>
/// One turn of the conversation, as each provider's message format is later built out of these. Text only.
/// </summary>
public sealed record AiMessage(AiRole Role, string Text);
