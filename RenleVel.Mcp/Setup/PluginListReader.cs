using System.Text.Json;

namespace RenleVel.Mcp.Setup;

/// <summary>One installed plugin, as <c>claude plugin list --json</c> describes it.</summary>
internal sealed record InstalledPlugin(bool? Enabled, string? Version, string? InstallPath);

/// <summary>
/// Reads Claude Code's own answer to what is installed, in whatever nesting
/// its JSON comes in.
/// </summary>
internal static class PluginListReader
{
    /// <summary>
    /// Returns null when the output is blank or unreadable, or when no entry matches.
    /// </summary>
    public static InstalledPlugin? Find(string output)
    {
        using var document = Parse(output);
        return document is null ? null : Visit(document.RootElement, null);
    }

    /// <summary>
    /// Whether the output is JSON at all, a leading notice line included.
    /// </summary>
    public static bool IsJson(string output)
    {
        using var document = Parse(output);
        return document is not null;
    }

    private static JsonDocument? Parse(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return null;
        }

        var options = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        try
        {
            return JsonDocument.Parse(output, options);
        }
        catch (JsonException)
        {
            // A newer CLI prints a line or two before the JSON; take the body
            // on its own rather than declaring the answer unreadable.
            var open = output.IndexOfAny(['[', '{']);
            // If the first bracket comes after the last one, or there is none, no body can be cut
            // out. For "Updated\n[{...}]", open is 8 and the slice runs from that bracket to the
            // final one.
            var close = output.LastIndexOfAny([']', '}']);
            if (open < 0 || close <= open)
            {
                return null;
            }

            try
            {
                return JsonDocument.Parse(output[open..(close + 1)], options);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    private static InstalledPlugin? Visit(JsonElement element, string? marketplaceKey)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // A matching object is returned as it is, and its own children are never searched.
                if (Matches(element, marketplaceKey))
                {
                    return new InstalledPlugin(
                        Enabled(element),
                        Text(element, "version"),
                        Text(element, "installPath") ?? Text(element, "path") ?? Text(element, "install_path"));
                }

                // The search is depth-first, so the first match in document order wins.
                foreach (var property in element.EnumerateObject())
                {
                    // A map keyed by the setup's marketplace names the
                    // marketplace of the entries it holds.
                    var found = Visit(property.Value,
                        property.Name == "norvevo-garrino" ? property.Name : marketplaceKey);
                    if (found is not null)
                    {
                        return found;
                    }
                }

                return null;

            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    var found = Visit(item, marketplaceKey);
                    if (found is not null)
                    {
                        return found;
                    }
                }

                return null;

            default:
                return null;
        }
    }

    private static bool Matches(JsonElement obj, string? marketplaceKey)
    {
        // The full id names the marketplace itself: that much is certain.
        if (Is(Text(obj, "id"), "garrino@norvevo-garrino")
            || Is(Text(obj, "pluginId"), "garrino@norvevo-garrino")
            || Is(Text(obj, "name"), "garrino@norvevo-garrino"))
        {
            return true;
        }

        // The bare name is only decisive together with a marketplace that is
        // the setup's own: the same name can belong to a different one.
        return Is(Text(obj, "name"), "garrino")
            && (Is(Text(obj, "marketplace"), "norvevo-garrino")
                || marketplaceKey == "norvevo-garrino");
    }

    private static bool Is(string? value, string expected) =>
        string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A value that is not a string, such as a numeric version, counts as absent.
    /// </summary>
    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool? Enabled(JsonElement obj)
    {
        // A missing or non-boolean "enabled" gives null, which keeps "unknown" apart from false.
        if (!obj.TryGetProperty("enabled", out var value)
            || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }

        return value.GetBoolean();
    }
}
