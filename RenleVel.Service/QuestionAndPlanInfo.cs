/*
 * Immutable records pass data through the service: a question with options and defaults, a chat
 * message, one plan request round with its messages and reply, and a planned file with its diff.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using RenleVel.Core.Ai;
using RenleVel.Core.Garrino;
using RenleVel.Core.Settings;

namespace RenleVel.Service;

public sealed record QuestionInfo(
	string Id,
	string Topic,
	string Text,
	IReadOnlyList<OptionInfo> Options,
	string DefaultOptionId,
	string DefaultSource,
	bool AllowFreeText,
	string FreeTextLabel,
	string TextHint,
	string Problem)
{
	/// <summary>
	/// Init-only and set outside the constructor; without an object initializer, Header stays empty
	/// and Form is "text".
	/// </summary>
	public string Header { get; init; } = "";
	public string Form { get; init; } = "text";
}

public sealed record ChatMessage(string Role, string Text);

public sealed record PlanRequestInfo(
	int Round,
	string SystemPrompt,
	bool SystemPromptUnchanged,
	int EarlierMessagesOmitted,
	IReadOnlyList<ChatMessage> Messages,
	string Reply);

public sealed record PlanFileInfo(
	string Path,
	string Action,
	string Origin,
	string Purpose,
	long SizeBytes,
	bool ContainsSecret,
	bool ReplacesExisting,
	bool IsBinary,
	string Diff,
	bool DiffTruncated);
