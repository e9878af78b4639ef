namespace RenleVel.Core.Ai;

/// <summary>
/// A blank Model makes the provider use the model saved in Settings. For example, Model " " with
/// "gpt-5" saved sends "gpt-5".
/// </summary>
public sealed record AiRequest(
	string Model,
	string SystemPrompt,
	IReadOnlyList<AiMessage> Messages,
	int MaxOutputTokens,
	string Effort = "Default");

public sealed record AiUsage(int? InputTokens, int? OutputTokens);

/// <summary>
/// Model is the resolved model the request was sent with.
/// </summary>
public sealed record AiReply(
	string Text,
	string StopReason,
	AiUsage Usage,
	string Model,
	string RequestId);

/// <summary>
/// One item of the model choice combo box. <see cref="Selectable"/>=false (an API not supported yet, say)
/// makes the item itself unselectable, and <see cref="BlockedReason"/> says why.
/// </summary>
public sealed record AiModelInfo(
	string Id,
	string DisplayName,
	bool Selectable,
	string BlockedReason = "",
	// Which HTTP API format the model speaks
	string ApiFormat = "");
