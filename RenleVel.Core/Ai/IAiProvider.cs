namespace RenleVel.Core.Ai;

/// <summary>One AI backend: lists its models and sends a request.</summary>
public interface IAiProvider
{
	/// <summary>
	/// The key under which the credential store, the settings address and the model policy are
	/// looked up.
	/// </summary>
	string BackendId { get; }

	string DisplayName { get; }

	Task<IReadOnlyList<AiModelInfo>> ListModelsAsync(CancellationToken ct);

	Task<AiReply> SendAsync(AiRequest request, CancellationToken ct);
}

/// <summary>The AI backends a host offers.</summary>
public interface IAiProviderRegistry
{
	/// <summary>
	/// Each entry's Id is what Create accepts.
	/// </summary>
	IReadOnlyList<AiBackendDescriptor> Backends { get; }

	/// <summary>The provider of <paramref name="backendId"/>; <see cref="AiProviderException"/> when there is none.</summary>
	IAiProvider Create(string backendId);
}

/// <summary>An AI backend as it is listed.</summary>
/// <param name="DataPolicy">What happens to the data sent; null uses <see cref="BackendCatalog.DataPolicyOf"/>.</param>
public sealed record AiBackendDescriptor(string Id, string DisplayName, string? DataPolicy = null);
