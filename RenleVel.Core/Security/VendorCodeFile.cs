namespace RenleVel.Core.Security;

/// <summary>Reads a Sentinel vendor-code file (<c>.hvc</c>).</summary>
/// <remarks>The file is text whose whole content is the vendor code as Base64; whitespace and line breaks are ignored.</remarks>
public static class VendorCodeFile
{
    /// <summary>The shortest text taken for a vendor code, as for a code read from generated source (VendorCodeSourceReader).</summary>
    private const int MinimumLength = 200;

    /// <summary>The vendor code in <paramref name="path"/>; FormatException when the content is not one.</summary>
    /// <param name="path">The <c>.hvc</c> file.</param>
    /// <param name="displayName">How the file is named in an error message; null names it by its file name.</param>
    /// <exception cref="FormatException">The content is not Base64 text of a vendor code.</exception>
    /// <exception cref="IOException">The file can't be read (also <see cref="UnauthorizedAccessException"/>).</exception>
    public static VendorCode Read(string path, string? displayName = null)
    {
        string name = displayName ?? Path.GetFileName(path);
        // Whitespace is removed everywhere, not just at the ends, so a code wrapped over lines is
        // joined.
        string text = new(File.ReadAllText(path).Where(c => !char.IsWhiteSpace(c)).ToArray());
        // The buffer is larger than any decoded result (200 characters decode to at most 150
        // bytes), so only bad characters or padding fail.
        if (text.Length < MinimumLength || text.Length % 4 != 0 || !Convert.TryFromBase64String(text, new byte[text.Length], out _))
        {
            throw new FormatException($"The vendor code file '{name}' does not hold a vendor code (Base64 text).");
        }
        // The code kept is the text without whitespace, not the file content as written.
        return new VendorCode(text);
    }
}
