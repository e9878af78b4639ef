using System.Runtime.CompilerServices;

namespace RenleVel.Mcp.Setup;

/// <summary>Where the cached plugin's executable is (or would be). Pure resolution — testable.</summary>
internal sealed record CachedExe(string ExePath, bool Exists, string? FolderVersion);

/// <summary>Locates the MCP server executable inside the plugin's Claude Code cache.</summary>
internal static class CachedPlugin
{
    // plugins/cache/<marketplace>/garrino/<version>/bin/garrino-mcp.exe
    private static readonly string ExeRelative = Path.Combine("bin", "garrino-mcp.exe");

    public static CachedExe Find(SetupEnvironment env, string? installPath)
    {
        string? installed = null;
        if (!string.IsNullOrWhiteSpace(installPath))
        {
            installed = Path.Combine(installPath.Trim(), ExeRelative);
            // An existing exe under the install path wins over any cache folder.
            if (File.Exists(installed))
            {
                return new CachedExe(installed, true, FolderVersion: null);
            }
        }

        string cacheRoot = Path.Combine(
            env.ClaudeDir, "plugins", "cache", SetupConstants.MarketplaceName, SetupConstants.PluginName);

        string[] versionDirs;
        try
        {
            versionDirs = Directory.Exists(cacheRoot) ? Directory.GetDirectories(cacheRoot) : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            versionDirs = [];
        }

        // Newest looking folder: pre-release suffixes ("-dev") and build metadata ("+sha") are stripped first; among parseable
        // folders the highest version wins; only if NO folder looks like a version do we fall back to the most recently
        // written one. (Never string-sorted: "9.x" must not beat "10.0.0".)
        var candidates = versionDirs.Select(f => (Folder: f, Version: ParseFolderVersion(Path.GetFileName(f)))).ToArray();
        var best = candidates
            .Where(x => x.Version is not null)
            .OrderByDescending(x => x.Version)
            .Select(x => ((string Folder, Version Version)?)x)
            .FirstOrDefault()
            ?? (versionDirs.Length > 0
                ? ((string Folder, Version? Version)?)(versionDirs.OrderByDescending(Directory.GetLastWriteTimeUtc).First(), null)
                : null);

        if (best is null)
        {
            // No cache folders, so Exists is false whatever the install path gave.
            return new CachedExe(installed!, false, FolderVersion: null);
        }

        var (folder, version) = best.Value;
        string exe = Path.Combine(folder, ExeRelative);
        // FolderVersion is set only when the folder was picked by parsed version, and stays null
        // for the last-write-time fallback.
        return new CachedExe(exe, File.Exists(exe), version is null ? null : Path.GetFileName(folder));
    }

    // "1.2.3" → 1.2.3; "1.2.3-dev" and "1.2.3+abc" → 1.2.3; "abc123" / "" → null.
    internal static Version? ParseFolderVersion(string name)
        => Version.TryParse(name.Split('-', '+')[0], out var v) ? v : null;
}
