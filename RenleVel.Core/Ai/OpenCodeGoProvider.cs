using RenleVel.Core.Settings;

namespace RenleVel.Core.Ai;

/// <summary>The <c>opencode-go</c> backend; the API format depends on the model.</summary>
public sealed class OpenCodeGoProvider(AppSettings settings, ICredentialStore credentials, ModelPolicy policy,
	AiTransportOptions options) : IAiProvider
{
	private readonly AppSettings _settings = settings;
	private readonly ICredentialStore _credentials = credentials;
	private readonly ModelPolicy _policy = policy;
	private readonly AiTransportOptions _options = options;

	public string BackendId => "opencode-go";

	public string DisplayName => "OpenCode Go";

	/// <summary>The API format of a model (an <see cref="AiWireFormats"/> endpoint), or null when it is not known.</summary>
	public static string? FormatForModelId(string modelId)
	{
		// The id is trimmed, and a null id becomes empty. An id containing any other character
		// gives null before the prefixes are tried.
		var id = modelId?.Trim() ?? string.Empty;
		// The first matching prefix wins. When none matches, FirstOrDefault yields a default tuple
		// whose Format is null. Example: "gpt-5" gives Responses, "llama-3" gives null. "qwen" has
		// no dash, so both "qwen3" and "qwen-max" match.
		return ProviderCore.IsValidModelId(id)
			? Families.FirstOrDefault(f => id.StartsWith(f.Prefix, StringComparison.OrdinalIgnoreCase)).Format
			: null;
	}

	/// <summary>The model families the gateway serves, by id prefix, and the API each is spoken to in.</summary>
	private static readonly (string Prefix, string Format)[] Families =
	[
		("claude-", AiWireFormats.Messages),
		("minimax-", AiWireFormats.Messages),
		("gpt-", AiWireFormats.Responses),
		("glm-", AiWireFormats.ChatCompletions),
		("kimi-", AiWireFormats.ChatCompletions),
		("deepseek-", AiWireFormats.ChatCompletions),
		("qwen", AiWireFormats.ChatCompletions),
		("mimo-", AiWireFormats.ChatCompletions),
	];

	/// <summary>The gateway's models (OpenAI model list); one of unknown API format can't be chosen.</summary>
	public async Task<IReadOnlyList<AiModelInfo>> ListModelsAsync(CancellationToken ct) =>
		await ProviderCore.ListModelsAsync(Connect(), AiWireFormats.ChatCompletions, _policy, FormatForModelId, ct).ConfigureAwait(false);

	public async Task<AiReply> SendAsync(AiRequest request, CancellationToken ct)
	{
		var connection = Connect();
		// The model is resolved and checked by policy before its format is looked up. An empty or
		// refused model therefore fails as Configuration or ModelUnavailable, not as an unknown
		// format.
		var model = ProviderCore.ModelOf(connection, request.Model, _settings.OpenCodeGoModel, _policy);
		var format = FormatForModelId(model)
			?? throw new AiProviderException(BackendId, AiErrorKind.ModelUnavailable, $"{model} can't be used: API format unknown for this model.");
		// The resolved model replaces the requested one, so the body and the parsed reply carry
		// the model that was actually used.
		return await ProviderCore.SendAsync(connection, format, request with { Model = model }, ct).ConfigureAwait(false);
	}

	// An API key: x-api-key for the Messages models, a Bearer token for the OpenAI-style ones.
	private AiConnection Connect() =>
		ProviderCore.Connect(BackendId, DisplayName, _settings, _credentials, _options, apiKeyHeader: true);
}
