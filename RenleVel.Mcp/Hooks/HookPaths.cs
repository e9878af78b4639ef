namespace RenleVel.Mcp.Hooks;

/// <summary>
/// Telling one path from another that the hooks should treat alike: Claude Code reaches a
/// file through every spelling of a relative path, Windows backslashes, case and <c>..</c>
/// segments, and all of them have to come out as the same target.
/// </summary>
internal static class HookPaths
{
    public const string VendorCodeFolder = "garrino/vendor-code";

    /// <summary>
    /// Spelled for comparison rather than for display: turned into slashes, folded to lower
    /// case, and walked so relative segments cannot hide a target.
    /// </summary>
    public static string Normalize(string path)
    {
        string slashed = path.Trim().Trim('"').Replace('\\', '/');
        // The leading slash is held apart because splitting drops empty entries and would lose it.
        string prefix = "";
        // A UNC-style "//server/share" keeps both slashes so it is not confused with a rooted
        // "/server/share".
        if (slashed.StartsWith("//", StringComparison.Ordinal))
        {
            prefix = "//";
            slashed = slashed[2..];
        }
        else if (slashed.StartsWith('/'))
        {
            prefix = "/";
        }

        List<string> parts = [];
        foreach (string segment in slashed.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
            {
                continue;
            }

            // A ".." with nothing to pop, or following another "..", is kept, so "a/../../b"
            // becomes "../b" rather than "b".
            if (segment == ".." && parts.Count > 0 && parts[^1] != "..")
            {
                parts.RemoveAt(parts.Count - 1);
            }
            else
            {
                parts.Add(segment);
            }
        }

        // For example, "..\Garrino\.\Vendor-Code\X.HVC" comes out as
        // "../garrino/vendor-code/x.hvc".
        return prefix + string.Join('/', parts).ToLowerInvariant();
    }

    /// <summary>
    /// True for the vendor code folder itself, anything under it and every <c>.hvc</c> file.
    /// </summary>
    public static bool IsVendorCodePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string normalized = Normalize(path);
        return normalized.EndsWith(".hvc", StringComparison.Ordinal)
            || ContainsVendorCodeFolder(normalized);
    }

    /// <summary>
    /// True when a path or a glob pattern could reach the vendor code. A glob is checked as a
    /// pattern rather than as a file, so <c>garrino/vendor-code/*</c> and <c>**/*.hvc</c> count.
    /// </summary>
    public static bool TargetsVendorCode(string pathOrPattern)
    {
        if (string.IsNullOrWhiteSpace(pathOrPattern))
        {
            return false;
        }

        string normalized = Normalize(pathOrPattern);
        // Unlike IsVendorCodePath, ".hvc" anywhere counts, so a pattern such as "*.hvc*" is caught
        // too.
        return normalized.Contains(".hvc", StringComparison.Ordinal)
            || ContainsVendorCodeFolder(normalized);
    }

    private static bool ContainsVendorCodeFolder(string normalized)
    {
        // These four forms match the folder only as whole segments; "mygarrino/vendor-code"
        // matches none of them.
        return normalized == VendorCodeFolder
            || normalized.EndsWith("/" + VendorCodeFolder, StringComparison.Ordinal)
            || normalized.StartsWith(VendorCodeFolder + "/", StringComparison.Ordinal)
            || normalized.Contains("/" + VendorCodeFolder + "/", StringComparison.Ordinal);
    }

    /// <summary>
    /// The full path a tool was given, made against the session's working directory when the
    /// path is relative. Null when there is nothing to resolve.
    /// </summary>
    public static string? Resolve(string? path, string? cwd)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            string candidate = path.Trim().Trim('"');
            // Without a cwd, a relative path is resolved by GetFullPath against this process'
            // current directory.
            if (!Path.IsPathRooted(candidate) && !string.IsNullOrWhiteSpace(cwd))
            {
                candidate = Path.Combine(cwd, candidate);
            }

            return Path.GetFullPath(candidate);
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that will not resolve is still compared as spelled, so a relative one
            // cannot slip through as "nothing to check".
            return path.Trim();
        }
    }
}
