/*
 * Keeps a locked list of backend descriptors with factories and hands out one lazily created
 * provider per backend. The constructor registers the two built-in backends, and both share one
 * transport options object. Register can add more, and Create builds a backend's provider on its
 * first request and returns that same instance afterwards.
 */
using RenleVel.Core.Settings;

namespace RenleVel.Core.Ai;

/// <summary>
/// Builds the configured chat service only when a conversation is used. Settings are read at
/// request time so changing the service, the API address or a key in Settings affects the next
/// message; no client is created (and no network access happens) while Settings are open.
/// </summary>
public sealed class AiProviderRegistry : IAiProviderRegistry
{
	private readonly object _gate = new();
	private readonly List<Entry> _entries = [];

	public AiProviderRegistry(
		AppSettings settings, ICredentialStore credentials, ModelPolicy policy,
		Func<HttpMessageHandler>? handlerFactory = null, TimeProvider? clock = null,
		Func<TimeSpan, CancellationToken, Task>? delay = null, TimeSpan? overallTimeout = null, TimeSpan? attemptTimeout = null)
	{
		ArgumentNullException.ThrowIfNull(settings);
		ArgumentNullException.ThrowIfNull(credentials);
		ArgumentNullException.ThrowIfNull(policy);
		// A fresh default options object supplies any delay or timeout the caller leaves null; the
		// handler factory is passed on even when null.
		var defaults = new AiTransportOptions();
		var options = new AiTransportOptions
		{
			HandlerFactory = handlerFactory, Clock = clock ?? TimeProvider.System,
			Delay = delay ?? defaults.Delay, OverallTimeout = overallTimeout ?? defaults.OverallTimeout,
			AttemptTimeout = attemptTimeout ?? defaults.AttemptTimeout,
		};
		Register(new AiBackendDescriptor("synapse", "Synapse"), () => new SynapseProvider(settings, credentials, policy, options));
		Register(new AiBackendDescriptor("opencode-go", "OpenCode Go"), () => new OpenCodeGoProvider(settings, credentials, policy, options));
	}

	public IReadOnlyList<AiBackendDescriptor> Backends
	{
		// Copies the descriptors under the lock so callers can enumerate them while another thread
		// registers.
		get { lock (_gate) return _entries.Select(e => e.Descriptor).ToList(); }
	}

	public void Register(AiBackendDescriptor descriptor, Func<IAiProvider> factory)
	{
		ArgumentNullException.ThrowIfNull(descriptor);
		ArgumentNullException.ThrowIfNull(factory);
		lock (_gate)
		{
			// Ids must be unique ignoring case, so "Synapse" cannot be added beside "synapse".
			if (_entries.Any(e => string.Equals(e.Descriptor.Id, descriptor.Id, StringComparison.OrdinalIgnoreCase)))
				throw new InvalidOperationException("The backend '" + descriptor.Id + "' is already registered.");
			_entries.Add(new Entry(descriptor, factory));
		}
	}

	public IAiProvider Create(string backendId)
	{
		lock (_gate)
		{
			var entry = _entries.FirstOrDefault(e => string.Equals(e.Descriptor.Id, backendId?.Trim(), StringComparison.OrdinalIgnoreCase));
			if (entry == null)
			{
				throw new AiProviderException(backendId ?? string.Empty, AiErrorKind.Configuration,
					"The AI backend '" + backendId + "' is not available. Choose another backend in Settings.");
			}
			// The factory runs inside the lock, so two concurrent first calls still create one
			// provider; if it throws, Instance stays null and the next call tries again.
			return entry.Instance ??= entry.Factory();
		}
	}

	private sealed class Entry(AiBackendDescriptor descriptor, Func<IAiProvider> factory)
	{
		public AiBackendDescriptor Descriptor { get; } = descriptor;
		public Func<IAiProvider> Factory { get; } = factory;
		public IAiProvider? Instance { get; set; }
	}
}
