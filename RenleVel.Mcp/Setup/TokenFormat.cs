namespace RenleVel.Mcp.Setup;

/// <summary>The shape of a catalog token: 64 hexadecimal characters.</summary>
internal static class TokenFormat
{
    public const int Length = 64;

    /// <summary>
    /// Accepts a token as pasted (spaces and line breaks around it are dropped) and gives it in lower case.
    /// False for anything that is not 64 hexadecimal characters.
    /// </summary>
    public static bool TryNormalize(string? token, out string normalized)
    {
        normalized = "";
        string trimmed = token?.Trim() ?? "";
        // Trimming comes before the length test, so a token pasted with a trailing line break
        // still counts as 64 characters.
        if (trimmed.Length != Length || !trimmed.All(char.IsAsciiHexDigit))
        {
            return false;
        }

        // Lower case gives one stored form for a token typed in either case.
        normalized = trimmed.ToLowerInvariant();
        return true;
    }
}
