namespace RenleVel.Core.Workflow;

using System.Globalization;
using RenleVel.Core.Security;

/// <summary>
/// The check a recommended answer's free-text box runs before its value is accepted (<see cref="QuestionOption.Validation"/>);
/// see <see cref="AnswerValidationKind"/> for which check each value does.
/// </summary>
/// <param name="Kind">What the check tests.</param>
/// <param name="Min">The smallest whole number accepted, for <see cref="AnswerValidationKind.Integer"/>; ignored otherwise.</param>
/// <param name="Max">The largest whole number accepted, for <see cref="AnswerValidationKind.Integer"/>; ignored otherwise.</param>
/// <param name="Message">The text to show when the value is empty or fails the check, in place of a generic default.</param>
/// <param name="SourceFolderPath">The folder the answer must not be the same as, or inside of, for <see cref="AnswerValidationKind.FolderOutside"/>; ignored otherwise.</param>
public sealed record AnswerValidation(
    AnswerValidationKind Kind, long Min = 0, long Max = long.MaxValue, string? Message = null, string? SourceFolderPath = null)
{
    /// <summary>
    /// The first problem with <paramref name="text"/> for this check, or null when it is acceptable; trims it first.
    /// </summary>
    public string? Check(string text)
    {
        // A null text counts as empty, so it gets the empty-answer message instead of throwing.
        string value = text?.Trim() ?? "";
        if (value.Length == 0)
        {
            return Message ?? "Please type an answer.";
        }
        switch (Kind)
        {
            case AnswerValidationKind.Integer:
                // NumberStyles.None rejects signs, spaces and group separators, so "-5", "+5" and
                // "1,000" all fail even when Min is negative. A value beyond the range of long
                // also fails the parse.
                return !long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long n) || n < Min || n > Max
                    ? Message ?? $"Please type a whole number from {Min} to {Max}."
                    : null;
            case AnswerValidationKind.AbsoluteFolder or AnswerValidationKind.FolderOutside:
                // Requires a fully qualified (drive and path) folder, not a bare "\Windows" or "C:relative".
                string absolute;
                try
                {
                    if (!Path.IsPathFullyQualified(value))
                    {
                        return Message ?? "Please type a full folder path, such as D:\\Backups.";
                    }
                    // This runs only after the fully-qualified check, so it just normalises the
                    // path: "D:\a\..\b" becomes "D:\b". It never resolves against the current
                    // folder.
                    absolute = Path.GetFullPath(value);
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    return Message ?? "That is not a valid folder path.";
                }
                // A blank SourceFolderPath skips the containment test, so any absolute folder
                // passes.
                if (Kind == AnswerValidationKind.FolderOutside && !string.IsNullOrWhiteSpace(SourceFolderPath)
                    && IsSameOrInside(SourceFolderPath, absolute))
                {
                    // This text ignores Message, so a custom message never hides why the folder
                    // was refused.
                    return "The backup folder must not be the source folder or inside it. Please choose a folder outside your source code.";
                }
                return null;
            case AnswerValidationKind.VendorCodeFile:
                return CheckVendorCodeFile(value);
            default:
                return null;
        }
    }

    /// <summary>
    /// Checks a typed file path for <see cref="AnswerValidationKind.VendorCodeFile"/>: a fully qualified path to an
    /// existing <c>.hvc</c> file that reads as valid vendor-code content.
    /// </summary>
    private static string? CheckVendorCodeFile(string value)
    {
        // Surrounding quotes are removed, so a quoted path like "D:\Vendor\A.hvc" is checked as
        // the bare path.
        value = value.Trim().Trim('"');
        string full;
        try
        {
            if (!Path.IsPathFullyQualified(value))
            {
                return "Please type the full path of the vendor code file, such as D:\\Vendor\\MYVENDOR.hvc.";
            }
            full = Path.GetFullPath(value);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "That is not a valid file path.";
        }
        // Existence is tested before the extension, so a missing file is reported as missing
        // whatever its name.
        if (!File.Exists(full))
        {
            return "That file does not exist. Please check the path.";
        }
        if (!string.Equals(Path.GetExtension(full), ".hvc", StringComparison.OrdinalIgnoreCase))
        {
            return "Please choose a vendor code file with the extension .hvc.";
        }
        try
        {
            // The read's result is discarded. Only whether it throws matters, and exceptions other
            // than those caught below reach the caller.
            VendorCodeFile.Read(full);
            return null;
        }
        catch (FormatException)
        {
            return "That file is not a valid vendor code file: it must hold the Base64 text that Sentinel GARRINO Vendor Tools writes.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"That file could not be read ({ex.Message.Trim()}).";
        }
    }

    /// <summary>True when <paramref name="candidate"/> is <paramref name="folder"/> itself, or under it.</summary>
    internal static bool IsSameOrInside(string folder, string candidate)
    {
        // Both sides end in exactly one separator, so "D:\Src2" is not taken as inside "D:\Src",
        // while "D:\Src" itself still matches. The comparison ignores case.
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return (Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)
            .StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
