namespace RenleVel.Core.Ai;

public sealed record AiRequest(
	string Model,
	string SystemPrompt,
	IReadOnlyList<AiMessage> Messages,
	int MaxOutputTokens,
	string Effort = "Default");

public sealed record AiUsage(int? InputTokens, int? OutputTokens);

public sealed record AiReply(
	string Text,
	string StopReason,
	AiUsage Usage,
	string Model,
	string RequestId);

/// <summary>
/// モデル選択 combo の 1 項目。<see cref="Selectable"/>=false は未実装 API などで
/// 項目自体を押せなくし、<see cref="BlockedReason"/> でその旨を示す。
/// </summary>
public sealed record AiModelInfo(
	string Id,
	string DisplayName,
	bool Selectable,
	string BlockedReason = "",
	// どの HTTP 仕様で話すか
	string ApiFormat = "");
