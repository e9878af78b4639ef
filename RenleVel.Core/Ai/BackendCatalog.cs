using RenleVel.Core.Settings;

namespace RenleVel.Core.Ai;

/// <summary>
/// The set of known AI backends, and what the assistant knows about each: the data policy it works under, where it is pointed, and whether its address must end in a version segment.
///
/// A backend registers itself and carries its own base address as a <em>function</em> of the settings, not as a string captured at registration. That is load-bearing: a backend that stored the address once, at start-up, would keep talking to a place the administrator had already pointed somewhere else.
/// </summary>
public static class BackendCatalog
{
    /// <summary>The facts about sending data to the Synapse gateway, which are the ones nobody should rely on having to work out for themselves.</summary>
    public const string SynapseDataPolicy = "Northwind-internal gateway. Requests are not used for training.";

    /// <summary>The facts about OpenCode Go: nothing is retained for training, and only the models on the allowlist can be used at all.</summary>
    public const string OpenCodeGoDataPolicy = "Only models on the zero-retention, no-training allowlist can be used.";

    /// <summary>What is displayed for a backend nothing has registered a policy for. Never empty, so a label built from it is never blank.</summary>
    public const string UnknownDataPolicy = "No data policy is recorded for this backend.";

    private static readonly object Gate = new();

    /// <summary>
    /// Every read and write of this dictionary goes through Gate.
    /// </summary>
    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["synapse"] = new Entry(SynapseDataPolicy, s => s.SynapseBaseUrl, true),
        ["opencode-go"] = new Entry(OpenCodeGoDataPolicy, s => s.OpenCodeGoBaseUrl, false),
    };

    /// <summary>
    /// Registers a backend, or replaces what is registered under that id. A new backend is exactly this - a registration - alongside the two that ship here.
    ///
    /// <paramref name="requireV1"/> is the client's existing rule for the address, kept as a property of the entry.
    /// </summary>
    public static void Register(string backendId, string dataPolicy, Func<AppSettings, string> baseUrl, bool requireV1 = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backendId);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataPolicy);
        ArgumentNullException.ThrowIfNull(baseUrl);

        lock (Gate)
        {
            // Keys are trimmed and compared ignoring case, so registering " Synapse" replaces the
            // shipped "synapse" entry rather than adding a second one.
            Entries[backendId.Trim()] = new Entry(dataPolicy.Trim(), baseUrl, requireV1);
        }
    }

    /// <summary>What a backend is registered to say about where data goes. <see cref="UnknownDataPolicy"/> for anything that was never registered, so this always has an answer.</summary>
    public static string DataPolicyOf(string? backendId)
    {
        lock (Gate)
        {
            // A null or blank id becomes the empty key. Register rejects whitespace-only ids, so
            // that key is never stored and the lookup falls through to UnknownDataPolicy.
            return Entries.TryGetValue(backendId?.Trim() ?? string.Empty, out var entry)
                ? entry.DataPolicy
                : UnknownDataPolicy;
        }
    }

    /// <summary>
    /// Where a backend is pointed <em>now</em>, or <see langword="null"/> when there is nowhere - the backend is unknown, or the address is empty or not something the client will accept. Read from <paramref name="settings"/> each time: a backend holds no address of its own, so there is nothing here that can become stale.
    /// </summary>
    public static string? AddressOf(string? backendId, AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        Entry? entry;
        // Only the lookup is locked, because a Dictionary is not safe to read while Register
        // writes to it.
        lock (Gate)
        {
            Entries.TryGetValue(backendId?.Trim() ?? string.Empty, out entry);
        }

        // BaseUrl runs after the lock is released, so a registered function never holds up other
        // threads waiting on Gate. It is called again on every call, using the settings passed in,
        // so no address from an earlier call is reused.
        return entry is not null && ApiRoot.TryCreate(entry.BaseUrl(settings), entry.RequireV1, out var root)
            ? root.AbsoluteUri
            : null;
    }

    /// <summary>Why a backend has no address, as plain words. Never a URL, never how to test the connection.</summary>
    public static string AddressProblemText(string displayName)
        => $"No valid HTTPS address is set for {displayName}. Enter it in Settings.";

    private sealed record Entry(string DataPolicy, Func<AppSettings, string> BaseUrl, bool RequireV1);
}
