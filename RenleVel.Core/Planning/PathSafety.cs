using System.Security.Cryptography;

namespace RenleVel.Core.Planning;

/// <summary>
/// Path and file helpers that keep every read and write inside the folder it belongs to:
/// relative paths are resolved against a root and refused when they leave it, links are
/// detected, files are hashed with SHA-256 and written atomically.
/// </summary>
public static class PathSafety
{
    /// <summary>Lower-case hex SHA-256 of the bytes.</summary>
    public static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Lower-case hex SHA-256 of the file's content.</summary>
    public static string Sha256HexOfFile(string path)
    {
        // Hashing the stream avoids reading the whole file into memory.
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>True when both files exist and hold the same bytes.</summary>
    public static bool FilesAreIdentical(string a, string b) =>
        File.Exists(a) && File.Exists(b)
        && new FileInfo(a).Length == new FileInfo(b).Length
        && Sha256HexOfFile(a) == Sha256HexOfFile(b);

    /// <summary>
    /// The absolute path of relative under root, or null with the reason when the path is empty,
    /// rooted, or leads outside root. Both '\' and '/' separate folders.
    /// </summary>
    public static string? ResolveRelative(string root, string relative, out string? refusal)
    {
        // The out value must be set on every path, including success.
        refusal = null;
        if (string.IsNullOrWhiteSpace(relative))
        {
            refusal = "the path is empty";
            return null;
        }
        string local = relative.Trim().Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        // Any colon is refused, including "a.cs:name", which IsPathRooted does not count as
        // rooted.
        if (Path.IsPathRooted(local) || relative.Contains(':'))
        {
            refusal = "the path must be relative to the source folder";
            return null;
        }
        if (local.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            refusal = "the path contains characters that are not allowed";
            return null;
        }
        // GetFullPath collapses "..". Example: "a\..\..\x" lands above the root and is refused
        // next.
        string full = Path.GetFullPath(Path.Combine(Path.GetFullPath(root), local));
        // IsInside is true for the root itself, so "." passes here. Callers must check for that
        // case.
        if (!IsInside(root, full))
        {
            refusal = "the path leads outside the source folder";
            return null;
        }
        return full;
    }

    /// <summary>True when a folder or file on the way from root down to path (root excluded) is a link.</summary>
    public static bool HasReparsePoint(string root, string path)
    {
        // Trimming the separator keeps the length comparison below independent of a trailing
        // separator.
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The walk goes from path up through its parents and stops before the root, so the root
        // itself is never tested.
        for (string? current = Path.GetFullPath(path);
             current is not null && current.Length > fullRoot.Length && IsInside(fullRoot, current);
             current = Path.GetDirectoryName(current))
        {
            // Parts that do not exist yet, such as a file still to be created, are skipped.
            if ((File.Exists(current) || Directory.Exists(current)) && IsReparsePoint(current))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>True when the file or folder is a symbolic link, junction or other reparse point.</summary>
    public static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A path whose attributes cannot be read counts as no link.
            return false;
        }
    }

    /// <summary>True when path is root itself or lies below it (case-insensitive, as on Windows).</summary>
    public static bool IsInside(string root, string path)
    {
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // The separator in the prefix keeps siblings apart. With root C:\a, C:\ab\x is outside and
        // C:\a\b is inside.
        return string.Equals(fullRoot, fullPath, StringComparison.OrdinalIgnoreCase)
               || fullPath.StartsWith(WithSeparator(fullRoot), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The full path ending in exactly one directory separator (a root such as C:\ keeps its own).</summary>
    public static string WithSeparator(string path)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // "C:\" keeps its separator after trimming, so no second one is added.
        return Path.EndsInDirectorySeparator(full) ? full : full + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Writes the bytes to a temporary file beside path and then moves it into place, so that
    /// path holds either the old or the new content, never a part. When the file exists and
    /// replace is false it is swapped in place (File.Replace keeps its attributes), keeping the
    /// old content as path.bak when createBackup is set; otherwise it is moved over whatever is there.
    /// </summary>
    public static void WriteAtomic(string path, byte[] bytes, bool replace = false, bool createBackup = false)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // The temp file sits in the same folder, so the move stays on one volume. Example name:
        // ".a.cs.<8 hex chars>.tmp".
        string temp = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            // CreateNew fails rather than overwrite an existing file of the same name.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(bytes);
                // The bytes reach the disk before the file is moved into place.
                stream.Flush(flushToDisk: true);
            }
            if (!replace && File.Exists(path))
            {
                // File.Replace needs the destination to exist, which the check above ensures.
                File.Replace(temp, path, createBackup ? path + ".bak" : null);
            }
            else
            {
                // A new file, or replace set: the file is moved over the target with no backup.
                File.Move(temp, path, overwrite: true);
            }
        }
        finally
        {
            // Cleans up only when writing or moving failed. After a successful move the temp file
            // no longer exists.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}
