using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenleVel.Core.Settings;

namespace RenleVel.Mcp.Setup;

/// <summary>One variable of an import: its value from VS Code, what the target holds now, and what would change.</summary>
/// <param name="Name">The variable's name, for example <c>ANTHROPIC_BASE_URL</c>.</param>
/// <param name="Change">Whether the target lacks it, has the same value, or has another one.</param>
/// <param name="NewValue">The value from the VS Code settings.</param>
/// <param name="OldValue">The target's current value, or <see langword="null"/> when it has none (or none that is text).</param>
/// <param name="Unreadable">What to show for a current value that exists but cannot be shown as text.</param>
internal sealed record SynapsePlanItem(string Name, SynapseChange Change, string NewValue, string? OldValue, string? Unreadable);

/// <summary>
/// Reads the Synapse (Anthropic gateway) variables that Claude Code's VS Code extension keeps in the VS Code user
/// settings (<c>"claudeCode.environmentVariables": [{"name": …, "value": …}]</c>), and compares them with a target.
/// </summary>
internal static class SynapseImport
{
    public const string SettingName = "claudeCode.environmentVariables";

    public const string BaseUrl = "ANTHROPIC_BASE_URL";

    public const string AuthToken = "ANTHROPIC_AUTH_TOKEN";

    public const string NoProxy = "NO_PROXY";

    /// <summary>The variables without which there is no gateway to import.</summary>
    private static readonly string[] Required = [BaseUrl, AuthToken];

    // VS Code's settings file is JSON with comments and trailing commas.
    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <summary>Reads the variables from <paramref name="vsCodeSettingsFile"/>; never throws for a missing or broken file.</summary>
    public static SynapseSource Read(string vsCodeSettingsFile)
    {
        if (!File.Exists(vsCodeSettingsFile))
        {
            return new SynapseSource(SynapseSourceStatus.NoFile,
                "No VS Code settings file was found (" + vsCodeSettingsFile + ").", []);
        }

        JsonNode? root;
        try
        {
            string text = File.ReadAllText(vsCodeSettingsFile);
            // An empty or whitespace-only file counts as holding no variables (NotPresent), not as
            // broken JSON.
            root = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text, documentOptions: ReadOptions);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new SynapseSource(SynapseSourceStatus.Unreadable,
                $"The VS Code settings file {vsCodeSettingsFile} could not be read ({e.GetType().Name}).", []);
        }

        // Later entries win, as they do when the extension starts Claude Code.
        var variables = new List<KeyValuePair<string, string>>();
        if (root is JsonObject settings
            && settings.TryGetPropertyValue(SettingName, out JsonNode? listNode)
            && listNode is JsonArray list)
        {
            foreach (JsonNode? entry in list)
            {
                // Entries are skipped when they are not objects, have a blank name or have a value
                // that is not a JSON string. The name is trimmed, but the value is kept as it is,
                // so an empty string is a value.
                if (entry is not JsonObject item || Text(item, "name")?.Trim() is not { Length: > 0 } name || Text(item, "value") is not { } value)
                {
                    continue;
                }

                // Removing before appending keeps the last entry for a name, at its last position.
                // For example, [A=1, B=2, A=3] gives [B=2, A=3].
                variables.RemoveAll(v => v.Key == name);
                variables.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        if (variables.Count == 0)
        {
            return new SynapseSource(SynapseSourceStatus.NotPresent,
                $"The VS Code settings ({vsCodeSettingsFile}) hold no environment variables for Claude Code ({SettingName}).", []);
        }

        var source = new SynapseSource(SynapseSourceStatus.Found, "", variables);
        // Value returns null for an absent name. An absent or blank base URL or key both make the
        // source Incomplete.
        var missing = Required.Where(n => string.IsNullOrWhiteSpace(source.Value(n))).ToList();
        return missing.Count > 0
            ? source with
            {
                Status = SynapseSourceStatus.Incomplete,
                Message = $"The Claude Code variables in the VS Code settings ({vsCodeSettingsFile}) lack {string.Join(" and ", missing)}, so there is no Synapse gateway to import.",
            }
            : source with { Message = "Found in the VS Code settings: " + vsCodeSettingsFile };
    }

    /// <summary>A value as it may be shown: a key or other secret is never shown, only that it is there.</summary>
    public static string Show(string name, string? value)
    {
        if (value is null)
        {
            return "(not set)";
        }

        if (value.Length == 0)
        {
            return "(empty)";
        }

        // A secret shows only its length. For example, a 40-character key shows as "(hidden, 40
        // characters)".
        return IsSecret(name) ? $"(hidden, {value.Length} characters)" : value;
    }

    /// <summary>What importing every variable into the <c>env</c> block of Claude Code's settings would change.</summary>
    public static IReadOnlyList<SynapsePlanItem> Plan(SynapseSource source, ClaudeSettingsEditor editor)
    {
        var items = new List<SynapsePlanItem>();
        foreach (var (name, value) in source.Variables)
        {
            // A current value that is not text cannot be compared. It becomes a Conflict, which
            // only --replace overwrites.
            var (current, isText) = editor.GetEnv(name);
            items.Add(current is null
                ? new SynapsePlanItem(name, SynapseChange.Add, value, null, null)
                : !isText
                    ? new SynapsePlanItem(name, SynapseChange.Conflict, value, null, "(a value that is not text)")
                    : Compare(name, value, current));
        }

        return items;
    }

    /// <summary>
    /// What importing into the GARRINO Integrator app would change: only the variables it has a setting for, the
    /// base URL, the proxy list (when VS Code has one) and the key (always), compared with the stored, decrypted key.
    /// </summary>
    public static IReadOnlyList<SynapsePlanItem> PlanForApp(SynapseSource source, AppSettings settings)
    {
        // The base URL and the key are always planned, even when VS Code's value is missing, which
        // then compares as "".
        var items = new List<SynapsePlanItem> { Compare(BaseUrl, source.Value(BaseUrl) ?? "", settings.SynapseBaseUrl) };
        // NO_PROXY is planned only when VS Code has it. Otherwise the app's value is not touched.
        if (source.Value(NoProxy) is string noProxy)
        {
            items.Add(Compare(NoProxy, noProxy, settings.SynapseNoProxyHosts));
        }

        string key = source.Value(AuthToken) ?? "";
        try
        {
            items.Add(Compare(AuthToken, key, new DpapiCredentialStore(settings).GetSecret("synapse")));
        }
        catch (CryptographicException)
        {
            // A stored key that cannot be decrypted for this user becomes a Conflict, so only
            // --replace overwrites it.
            items.Add(new SynapsePlanItem(AuthToken, SynapseChange.Conflict, key, null,
                "(stored encrypted, but it cannot be decrypted for this user)"));
        }

        return items;
    }

    private static SynapsePlanItem Compare(string name, string value, string? current)
    {
        // An empty current value counts as absent, so it is an Add rather than a Conflict. The
        // comparison below is ordinal and case-sensitive.
        if (string.IsNullOrEmpty(current))
        {
            return new SynapsePlanItem(name, SynapseChange.Add, value, null, null);
        }

        return new SynapsePlanItem(name, current == value ? SynapseChange.Same : SynapseChange.Conflict, value, current, null);
    }

    /// <summary>
    /// This is a substring match on the name. For example, ANTHROPIC_AUTH_TOKEN is hidden, and so
    /// is any name containing KEY.
    /// </summary>
    private static bool IsSecret(string name)
        => name.Contains("TOKEN", StringComparison.OrdinalIgnoreCase)
            || name.Contains("KEY", StringComparison.OrdinalIgnoreCase)
            || name.Contains("SECRET", StringComparison.OrdinalIgnoreCase)
            || name.Contains("PASSWORD", StringComparison.OrdinalIgnoreCase);

    private static string? Text(JsonObject item, string name)
        => item.TryGetPropertyValue(name, out JsonNode? node) && node is JsonValue value && value.TryGetValue(out string? text)
            ? text
            : null;
}
