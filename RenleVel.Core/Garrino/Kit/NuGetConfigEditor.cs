using RenleVel.Core.Planning;

namespace RenleVel.Core.Garrino.Kit;

/// <summary>Adds a local package source folder to a nuget.config, or writes a new one.</summary>
/// <remarks>
/// The source is an <c>add</c> line in <c>packageSources</c>. A file that maps packages to sources
/// (<c>packageSourceMapping</c>) restores a package only from a source mapped to it, so there the package
/// is mapped to the new source as well.
/// </remarks>
internal static class NuGetConfigEditor
{
    /// <summary>The key of the source the kit adds.</summary>
    private const string SourceKey = "garrino";

    /// <summary>Blocks that add <paramref name="folder"/> as the source of <paramref name="packageId"/>; none when present.</summary>
    public static bool TryEdit(string text, string folder, string packageId, out IReadOnlyList<SearchReplace> blocks,
        out string? error)
    {
        blocks = [];
        var configuration = XmlTag.ParseRoot(text, "configuration", out error);
        if (configuration is null)
        {
            return false;
        }

        var patcher = new TextPatcher(text);
        var nl = patcher.NewLine;
        var unit = patcher.IndentUnit();

        // The source: one that already names the folder is kept (under its own key).
        var sources = configuration.Child("packageSources");
        var adds = sources?.Children.Where(c => c.Name == "add").ToList() ?? [];
        var key = adds.FirstOrDefault(a => SameFolder(a.Attribute(text, "value"), folder))?.Attribute(text, "key");
        if (key is null)
        {
            var keys = adds.Select(a => a.Attribute(text, "key")).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            key = SourceKey;
            for (var n = 2; keys.Contains(key); n++)
            {
                key = SourceKey + n;
            }

            var line = $"<add key=\"{key}\" value=\"{Escape(folder)}\" />";
            if (sources is not null)
            {
                sources.AddChildren(patcher, [line], nl, unit);
            }
            else
            {
                configuration.AddChildren(patcher, ["<packageSources>", unit + line, "</packageSources>"], nl, unit);
            }
        }

        // The mapping, where the file has one.
        if (configuration.Child("packageSourceMapping") is { } mapping)
        {
            var pattern = $"<package pattern=\"{Escape(packageId)}\" />";
            var mapped = mapping.Children.FirstOrDefault(c => c.Name == "packageSource"
                && string.Equals(c.Attribute(text, "key"), key, StringComparison.OrdinalIgnoreCase));
            if (mapped is null)
            {
                mapping.AddChildren(patcher, [$"<packageSource key=\"{Escape(key)}\">", unit + pattern, "</packageSource>"], nl, unit);
            }
            else if (!mapped.Children.Any(c => c.Name == "package"
                         && string.Equals(c.Attribute(text, "pattern"), packageId, StringComparison.OrdinalIgnoreCase)))
            {
                mapped.AddChildren(patcher, [pattern], nl, unit);
            }
        }

        return patcher.TryBuild(out blocks, out error);
    }

    public static string NewFile(string folder, string packageId, string newLine)
        => string.Join(newLine,
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>",
            "<configuration>",
            $"  <!-- {Escape(folder)} holds the Sentinel GARRINO package {Escape(packageId)}. -->",
            "  <packageSources>",
            $"    <add key=\"{SourceKey}\" value=\"{Escape(folder)}\" />",
            "  </packageSources>",
            "</configuration>",
            "");

    /// <summary>Two folder values name the same folder (either slash, any case, with or without a final slash).</summary>
    private static bool SameFolder(string? value, string folder)
        => value is not null && Normalize(value).Equals(Normalize(folder), StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string path)
    {
        var p = path.Trim().Replace('/', '\\').TrimEnd('\\');
        return p.StartsWith(".\\", StringComparison.Ordinal) ? p[2..] : p;
    }

    private static string Escape(string value) => System.Security.SecurityElement.Escape(value);
}
