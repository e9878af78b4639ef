using RenleVel.Core.Planning;

namespace RenleVel.Service;

/// <summary>The project folders runs are kept apart by, compared as Windows compares them.</summary>
internal static class FolderPaths
{
    /// <summary>The full path of <paramref name="folder"/> without a closing separator; null when it is blank or no path.</summary>
    public static string? Normalize(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try
        {
            // Surrounding quotes are stripped, so a path pasted as "C:\My App" works. Dropping the
            // closing separator makes C:\src\ and C:\src one folder.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Trim().Trim('"')));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="root"/> itself or lies below it.</summary>
    public static bool IsSameOrInside(string root, string path)
    {
        try
        {
            // A blank root or path is never inside anything.
            return !string.IsNullOrWhiteSpace(root) && !string.IsNullOrWhiteSpace(path) && PathSafety.IsInside(root, path);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
