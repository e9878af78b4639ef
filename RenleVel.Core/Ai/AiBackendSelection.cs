/*
 * Chooses and persists which registered AI backend is active, builds the Settings view of each
 * backend's models, tests connections and stores a model choice per backend. Lookups match backend
 * ids against the registry ignoring case after trimming, and ids are stored in the registry's own
 * spelling. Model lists come either from the service, through a provider the registry creates, or
 * from the model policy evaluated against the injected clock's local date. The Synapse list is
 * then narrowed by the saved filters. Accepted changes end with Save, so they are persisted at
 * once.
 */
using RenleVel.Core.Settings;

namespace RenleVel.Core.Ai;

/// <summary>
/// Selection and gating for AI services — backend identifiers, which model is sent, current
/// Settings showing, and connection test. Kept free of UI so it can be unit-tested.
/// </summary>
public sealed class AiBackendSelection
{
	private readonly IAiProviderRegistry _registry;
	private readonly AppSettings _settings;
	private readonly ModelPolicy _policy;
	private readonly TimeProvider _clock;

	/// <summary>
	/// The clock is optional so tests can fix the date that policy rules are checked against;
	/// without one the system clock is used.
	/// </summary>
	public AiBackendSelection(IAiProviderRegistry registry, AppSettings settings, ModelPolicy policy, TimeProvider? clock = null)
	{
		_registry = registry ?? throw new ArgumentNullException(nameof(registry));
		_settings = settings ?? throw new ArgumentNullException(nameof(settings));
		_policy = policy ?? throw new ArgumentNullException(nameof(policy));
		_clock = clock ?? TimeProvider.System;
	}

	/// <summary>
	/// A blank, missing or unregistered Provider falls back to "synapse"; a match returns the
	/// registry's spelling, so " OpenCode-Go " yields "opencode-go".
	/// </summary>
	public string ActiveBackendId(AppSettings settings)
	{
		var configured = settings.Provider?.Trim();
		return _registry.Backends.FirstOrDefault(b => string.Equals(b.Id, configured, StringComparison.OrdinalIgnoreCase))?.Id ?? "synapse";
	}

	public string ActiveBackendId() => ActiveBackendId(_settings);

	/// <summary>
	/// Comparison ignores case, so passing "Synapse" still drops the "synapse" entry.
	/// </summary>
	public IReadOnlyList<AiBackendDescriptor> Alternatives(string activeId) =>
		_registry.Backends.Where(b => !string.Equals(b.Id, activeId, StringComparison.OrdinalIgnoreCase)).ToList();

	/// <summary>
	/// An unknown id throws a Configuration error before anything is changed; a known id is saved
	/// in the registry's spelling rather than as typed.
	/// </summary>
	public void SetActive(AppSettings settings, string backendId)
	{
		var descriptor = _registry.Backends.FirstOrDefault(b => string.Equals(b.Id, backendId?.Trim(), StringComparison.OrdinalIgnoreCase));
		if (descriptor == null)
		{
			throw new AiProviderException(backendId ?? string.Empty, AiErrorKind.Configuration,
				"The AI backend '" + backendId + "' is not available. Choose another backend in Settings.");
		}
		settings.Provider = descriptor.Id;
		settings.Save();
	}

	public void SetActive(string backendId) => SetActive(_settings, backendId);

	/// <summary>
	/// Local calendar date from the injected clock, used for policy checks that depend on the date.
	/// </summary>
	private DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

	/// <summary>
	/// Settings view of one AI service, built from current Settings. Without listed models the
	/// model policy's list is used; with listed models they give the list.
	/// </summary>
	public BackendInfo Describe(string backendId, IReadOnlyList<AiModelInfo>? listed = null, bool applyModelFilters = true)
	{
		var descriptor = _registry.Backends.FirstOrDefault(b => string.Equals(b.Id, backendId?.Trim(), StringComparison.OrdinalIgnoreCase))
			?? throw new AiProviderException(backendId ?? string.Empty, AiErrorKind.Configuration,
				"The AI backend '" + backendId + "' is not available. Choose another backend in Settings.");
		var displayAddress = BackendCatalog.AddressOf(descriptor.Id, _settings);
		// Models are split into a usable and a blocked list; a blocked entry without its own
		// reason gets a generic text.
		var selectable = new List<BackendModelInfo>();
		var blocked = new List<BackendModelInfo>();
		// A service-supplied list decides by each model's Selectable flag and shows the model's
		// own display name.
		if (listed != null)
		{
			foreach (var model in listed)
			{
				if (model.Selectable)
				{
					selectable.Add(new BackendModelInfo(model.Id, model.DisplayName, true));
				}
				else
				{
					blocked.Add(new BackendModelInfo(model.Id, model.DisplayName, false, model.BlockedReason ?? "This model can't be used."));
				}
			}
		}
		else
		{
			// Without a service list, each policy entry is checked against today's date and its id
			// doubles as the display name.
			var today = Today;
			foreach (var policyEntry in _policy.ListedModels(descriptor.Id))
			{
				var (allowed, reason) = _policy.Evaluate(descriptor.Id, policyEntry.Id, today);
				if (allowed)
				{
					selectable.Add(new BackendModelInfo(policyEntry.Id, policyEntry.Id, true));
				}
				else
				{
					blocked.Add(new BackendModelInfo(policyEntry.Id, policyEntry.Id, false, reason ?? "This model can't be used."));
				}
			}
		}
		// Only the Synapse list is narrowed by the saved model filters; the number of hidden
		// models and any filter problems are reported with the result.
		var hiddenByFilters = 0;
		IReadOnlyList<string> filterProblems = Array.Empty<string>();
		if (applyModelFilters && descriptor.Id == "synapse")
		{
			var filter = ModelListFilter.Create(_settings.SynapseModelFilters, _settings.SynapseLatestModelsOnly);
			filterProblems = filter.Problems;
			var filteredSelectable = filter.Apply(selectable, m => m.Id);
			var filteredBlocked = filter.Apply(blocked, m => m.Id);
			// Example: 5 usable and 2 blocked models, of which the filters keep 3 and 1, gives 3
			// hidden.
			hiddenByFilters = selectable.Count + blocked.Count - filteredSelectable.Count - filteredBlocked.Count;
			selectable = filteredSelectable.ToList();
			blocked = filteredBlocked.ToList();
		}
		// When no display address can be formed, the catalog's problem text takes its place; a
		// descriptor without a data policy falls back to the catalog's.
		return new BackendInfo(descriptor.Id, descriptor.DisplayName, displayAddress,
			displayAddress == null ? BackendCatalog.AddressProblemText(descriptor.DisplayName) : null, descriptor.DataPolicy ?? BackendCatalog.DataPolicyOf(descriptor.Id),
			SelectedModel(descriptor.Id).Trim(), _policy.AllowsAllModels(descriptor.Id), listed != null, selectable, blocked, _policy.Problem)
		{ HiddenModelCount = hiddenByFilters, FilterProblems = filterProblems };
	}

	public IReadOnlyList<BackendInfo> DescribeAll(bool applyModelFilters = true) =>
		_registry.Backends.Select(b => Describe(b.Id, applyModelFilters: applyModelFilters)).ToList();

	/// <summary>
	/// Like Describe, but it first asks the service for its available model IDs. If the service
	/// reports an error, the model policy's list is shown instead. DescribeAll makes no request.
	/// </summary>
	public async Task<BackendInfo> DescribeWithServiceModelsAsync(string backendId, CancellationToken ct = default, bool applyModelFilters = true)
	{
		// Only AiProviderException falls back to the policy list; cancellation and other
		// exceptions propagate. An unknown id is not rescued, because the fallback Describe throws
		// its own Configuration error.
		try
		{
			var provider = _registry.Create(backendId);
			var listed = await provider.ListModelsAsync(ct).ConfigureAwait(false);
			return Describe(backendId, listed, applyModelFilters);
		}
		catch (AiProviderException)
		{
			return Describe(backendId, applyModelFilters: applyModelFilters);
		}
	}

	/// <summary>
	/// Checks the configured AI service right now by asking it which models it offers.
	/// Every outcome including failure comes back in the result so Settings
	/// can show it inline.
	/// </summary>
	public async Task<ConnectionTestResult> TestConnectionAsync(string backendId, CancellationToken ct = default)
	{
		// An unknown id is reported as a failed Configuration result instead of being thrown.
		var descriptor = _registry.Backends.FirstOrDefault(b => string.Equals(b.Id, backendId?.Trim(), StringComparison.OrdinalIgnoreCase));
		if (descriptor == null)
		{
			return new ConnectionTestResult(false, backendId ?? string.Empty, backendId ?? string.Empty,
				"The AI backend '" + backendId + "' is not available. Choose another backend in Settings.", Array.Empty<AiModelInfo>(), AiErrorKind.Configuration);
		}
		try
		{
			var provider = _registry.Create(descriptor.Id);
			var listed = await provider.ListModelsAsync(ct).ConfigureAwait(false);
			// An empty list still counts as success: the service answered, but the model ID must
			// be typed by hand.
			if (listed.Count == 0)
			{
				return new ConnectionTestResult(true, descriptor.Id, descriptor.DisplayName,
					descriptor.DisplayName + " answered, but it does not list its models. Type a model ID in Settings.", listed);
			}
			var selectableCount = listed.Count(m => m.Selectable);
			// Example: 4 listed and 3 selectable gives "... answered: 4 models available, 3 can be
			// used, 1 blocked."; when all are usable the sentence ends after "can be used".
			var summary = descriptor.DisplayName + " answered: " + listed.Count + (listed.Count == 1 ? " model" : " models")
				+ " available, " + selectableCount + " can be used";
			summary += listed.Count - selectableCount > 0 ? ", " + (listed.Count - selectableCount) + " blocked." : ".";
			return new ConnectionTestResult(true, descriptor.Id, descriptor.DisplayName, summary, listed);
		}
		catch (AiProviderException ex)
		{
			// Provider errors keep their message and kind; exceptions of other types are not
			// caught here.
			return new ConnectionTestResult(false, descriptor.Id, descriptor.DisplayName, ex.Message, Array.Empty<AiModelInfo>(), ex.Kind);
		}
		catch (OperationCanceledException)
		{
			// Any OperationCanceledException, whatever raised it, becomes a Cancelled result.
			return new ConnectionTestResult(false, descriptor.Id, descriptor.DisplayName, "The test was cancelled.", Array.Empty<AiModelInfo>(), AiErrorKind.Cancelled);
		}
	}

	// Each service remembers the model selected for it separately.
	public string SelectedModel(string backendId)
	{
		// Synapse and OpenCode Go have their own settings properties; any other id is read from a
		// section named after the id, lowercased with dashes turned into underscores, under key
		// "model", defaulting to empty. Example: "my-backend" reads section "my_backend".
		return backendId?.Trim().ToLowerInvariant() switch
		{
			"synapse" => _settings.SynapseModel,
			"opencode-go" => _settings.OpenCodeGoModel,
			_ => _settings.Get((backendId ?? string.Empty).Replace('-', '_').ToLowerInvariant(), "model", string.Empty),
		};
	}

	/// <summary>Choose a provider model ID; the allowlist and blocklist are checked first.</summary>
	public bool TrySelectModel(string backendId, string modelId, out string? reason)
	{
		// Checks run in order (registered backend, id syntax, policy, OpenCode Go format), and
		// nothing is written unless all pass, so a rejected model leaves the previous choice in
		// place.
		var descriptor = _registry.Backends.FirstOrDefault(b => string.Equals(b.Id, backendId?.Trim(), StringComparison.OrdinalIgnoreCase));
		if (descriptor == null)
		{
			reason = "The AI backend '" + backendId + "' is not available.";
			return false;
		}
		var model = modelId?.Trim() ?? string.Empty;
		if (model.Length == 0 || !ProviderCore.IsValidModelId(model))
		{
			reason = "Enter a model ID made of letters, digits, dots, dashes and underscores.";
			return false;
		}
		var (allowed, policyReason) = _policy.Evaluate(descriptor.Id, model, DateOnly.FromDateTime(_clock.GetLocalNow().DateTime));
		if (!allowed)
		{
			reason = policyReason;
			return false;
		}
		// For OpenCode Go the model must also map to a request format; a null from
		// FormatForModelId rejects it.
		if (descriptor.Id == "opencode-go" && OpenCodeGoProvider.FormatForModelId(model) == null)
		{
			reason = "API format unknown for this model.";
			return false;
		}
		switch (descriptor.Id)
		{
			case "synapse":
				_settings.SynapseModel = model;
				break;
			case "opencode-go":
				_settings.OpenCodeGoModel = model;
				break;
			default:
				// Uses the same section naming as SelectedModel, so a value saved here is read
				// back there.
				_settings.Set(descriptor.Id.Replace('-', '_').ToLowerInvariant(), "model", model);
				break;
		}
		_settings.Save();
		reason = null;
		return true;
	}
}
