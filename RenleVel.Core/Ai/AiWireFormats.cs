/*
 * Turns an AI request into the JSON body of one of three API formats and reads a reply in any of
 * them into a common AiReply. BuildBody and ParseReply are keyed by the same format constants, and
 * replies are mapped to shared stop reasons such as "end_turn" and "max_tokens". The JSON helpers
 * at the end return null or nothing instead of throwing when a property is missing or has the
 * wrong type, so malformed replies reach the empty-text check.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using RenleVel.Core.Settings;

namespace RenleVel.Core.Ai;

/// <summary>Serialisation shared by the public AI service clients.</summary>
internal static class AiWireFormats
{
	public const string Messages = "messages";
	public const string Responses = "responses";
	public const string ChatCompletions = "chat/completions";
	public const string AnthropicVersion = "2023-06-01";

	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};

	public static string Serialize(object body) => JsonSerializer.Serialize(body, JsonOptions);

	/// <summary>
	/// Effort is sent only when its normalised value differs from "Default"; otherwise the field is
	/// left out of the body.
	/// </summary>
	private static bool UsesEffort(AiRequest request) => !string.Equals(AppSettings.NormalizeEffort(request.Effort), "Default", StringComparison.Ordinal);

	private static string Effort(AiRequest request) => AppSettings.NormalizeEffort(request.Effort);

	/// <summary>
	/// Any role other than Assistant is sent as "user"; the system prompt is never part of this
	/// list.
	/// </summary>
	private static List<Dictionary<string, object?>> WireMessages(AiRequest request) => request.Messages
		.Select(m => new Dictionary<string, object?>
		{
			["role"] = m.Role == AiRole.Assistant ? "assistant" : "user",
			["content"] = m.Text,
		}).ToList();

	public static string BuildBody(string format, AiRequest request)
	{
		var body = new Dictionary<string, object?>();
		switch (format)
		{
			case Messages:
				body["model"] = request.Model;
				body["max_tokens"] = request.MaxOutputTokens;
				// In every format an empty system prompt is left out rather than sent as an empty
				// string.
				if (request.SystemPrompt.Length > 0) body["system"] = request.SystemPrompt;
				body["messages"] = WireMessages(request);
				if (UsesEffort(request)) body["output_config"] = new Dictionary<string, object?> { ["effort"] = Effort(request) };
				break;
			case Responses:
				body["model"] = request.Model;
				if (request.SystemPrompt.Length > 0) body["instructions"] = request.SystemPrompt;
				body["input"] = WireMessages(request);
				body["max_output_tokens"] = request.MaxOutputTokens;
				body["store"] = false;
				if (UsesEffort(request)) body["reasoning"] = new Dictionary<string, object?> { ["effort"] = Effort(request) };
				break;
			case ChatCompletions:
				var messages = new List<Dictionary<string, object?>>();
				// In this format the system prompt travels as a leading message with role
				// "system".
				if (request.SystemPrompt.Length > 0)
					messages.Add(new Dictionary<string, object?> { ["role"] = "system", ["content"] = request.SystemPrompt });
				messages.AddRange(WireMessages(request));
				body["model"] = request.Model;
				body["messages"] = messages;
				body["max_tokens"] = request.MaxOutputTokens;
				if (UsesEffort(request)) body["reasoning_effort"] = Effort(request);
				break;
			default:
				throw new ArgumentException("Unknown API format.", nameof(format));
		}
		return Serialize(body);
	}

	public static AiReply ParseReply(string backendId, string format, JsonElement root, string requestedModel, string? headerRequestId)
	{
		if (root.ValueKind != JsonValueKind.Object) throw Invalid(backendId, "The service returned an unexpected response.", headerRequestId);
		string? text;
		string stopReason;
		AiUsage usage;
		if (format == Messages)
		{
			// Only blocks of type "text" count and they are joined by newlines, so text "A", a
			// non-text block, then text "B" gives "A\nB".
			text = string.Join("\n", Items(root, "content").Where(b => Str(b, "type") == "text").Select(b => Str(b, "text") ?? string.Empty));
			stopReason = Str(root, "stop_reason") ?? "unknown";
			usage = Usage(root, "input_tokens", "output_tokens");
		}
		else if (format == ChatCompletions)
		{
			// Only the first choice is read; with no choices the text stays empty and the reason
			// "unknown", which then fails the empty-text check.
			var choice = Items(root, "choices").FirstOrDefault();
			text = string.Empty;
			stopReason = "unknown";
			if (choice.ValueKind == JsonValueKind.Object)
			{
				// The content may be a plain string or a list of content parts; accept both.
				if (choice.TryGetProperty("message", out var message)
					&& message.ValueKind == JsonValueKind.Object
					&& message.TryGetProperty("content", out var content))
				{
					text = content.ValueKind == JsonValueKind.String
						? content.GetString() ?? string.Empty
						: string.Join("\n", Items(message, "content")
							.Where(b => Str(b, "type") == "text")
							.Select(b => Str(b, "text") ?? string.Empty));
				}
				// Maps "stop" to "end_turn" and "length" to "max_tokens"; any other reason passes
				// through unchanged.
				stopReason = Str(choice, "finish_reason") switch { "stop" => "end_turn", "length" => "max_tokens", null => "unknown", var other => other };
			}
			usage = Usage(root, "prompt_tokens", "completion_tokens");
		}
		else if (format == Responses)
		{
			text = string.Join("\n", Items(root, "output")
				.Where(i => Str(i, "type") == "message")
				.SelectMany(i => Items(i, "content"))
				.Where(b => Str(b, "type") == "output_text")
				.Select(b => Str(b, "text") ?? string.Empty));
			stopReason = Str(root, "status") switch { "completed" => "end_turn", null => "unknown", var other => other };
			// Truncation is read from incomplete_details and overrides the reason taken from
			// status.
			if (root.TryGetProperty("incomplete_details", out var details)
				&& details.ValueKind == JsonValueKind.Object
				&& Str(details, "reason") == "max_output_tokens")
			{
				stopReason = "max_tokens";
			}
			usage = Usage(root, "input_tokens", "output_tokens");
		}
		else
		{
			throw new ArgumentException("Unknown API format.", nameof(format));
		}
		// Whitespace-only text also counts as no answer; hitting the output limit gets its own
		// message.
		if (string.IsNullOrWhiteSpace(text)) throw Invalid(backendId, stopReason == "max_tokens"
			? "The AI reached its output limit before answering. Choose a higher effort or another model."
			: "The AI returned no answer text.", headerRequestId);
		var returnedModel = Str(root, "model") ?? requestedModel;
		// The header request id wins over the body's "id", and the model falls back to the one
		// requested.
		return new AiReply(text!, stopReason, usage, returnedModel, headerRequestId ?? Str(root, "id"));
	}

	private static AiProviderException Invalid(string backendId, string message, string? requestId) =>
		new(backendId, AiErrorKind.InvalidResponse, message, requestId: requestId);

	private static AiUsage Usage(JsonElement root, string inputName, string outputName)
	{
		// Missing or non-object usage gives both counts null.
		return !root.TryGetProperty("usage", out var u) || u.ValueKind != JsonValueKind.Object
			? new AiUsage(null, null)
			: new AiUsage(Count(u, inputName), Count(u, outputName));
	}

	/// <summary>
	/// Only non-negative numbers that fit in Int32 count; fractional, negative or oversized values
	/// give null.
	/// </summary>
	private static int? Count(JsonElement element, string name) =>
		element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var count) && count >= 0
			? count
			: null;

	internal static string? Str(JsonElement element, string name) =>
		element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
			? value.GetString()
			: null;

	internal static IEnumerable<JsonElement> Items(JsonElement element, string name)
	{
		// Yields nothing for a non-object element or a missing or non-array property, and skips
		// non-object items, so callers need no type checks.
		if (element.ValueKind != JsonValueKind.Object) yield break;
		if (!element.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array) yield break;
		foreach (var item in array.EnumerateArray())
			if (item.ValueKind == JsonValueKind.Object) yield return item;
	}
}
