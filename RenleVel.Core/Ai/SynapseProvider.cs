using RenleVel.Core.Settings;

namespace RenleVel.Core.Ai;

/// <summary>The <c>synapse</c> backend: an Anthropic-compatible gateway at <see cref="AppSettings.SynapseBaseUrl"/>.</summary>
public sealed class SynapseProvider(AppSettings settings, ICredentialStore credentials, ModelPolicy policy,
	AiTransportOptions options) : IAiProvider
{
	private readonly AppSettings _settings = settings;
	private readonly ICredentialStore _credentials = credentials;
	private readonly ModelPolicy _policy = policy;
	private readonly AiTransportOptions _options = options;

	public string BackendId => "synapse";

	public string DisplayName => "Synapse";

	/// <summary>The gateway's models (Anthropic model list); every one is spoken to in the Messages format.</summary>
	public async Task<IReadOnlyList<AiModelInfo>> ListModelsAsync(CancellationToken ct) =>
		await ProviderCore.ListModelsAsync(Connect(), AiWireFormats.Messages, _policy, _ => AiWireFormats.Messages, ct).ConfigureAwait(false);

	public async Task<AiReply> SendAsync(AiRequest request, CancellationToken ct)
	{
		// The connection is built again on each call from the current settings and credentials,
		// and the same one is used to pick the model and to send.
		var connection = Connect();
		var model = ProviderCore.ModelOf(connection, request.Model, _settings.SynapseModel, _policy);
		// The with-expression copies the record, so the caller's request keeps its own Model
		// value.
		return await ProviderCore.SendAsync(connection, AiWireFormats.Messages, request with { Model = model }, ct).ConfigureAwait(false);
	}

	// The key is the gateway's auth token (what Claude Code sends as ANTHROPIC_AUTH_TOKEN): a Bearer token.
	private AiConnection Connect() =>
		ProviderCore.Connect(BackendId, DisplayName, _settings, _credentials, _options, apiKeyHeader: false, _settings.SynapseNoProxyHosts);
}
