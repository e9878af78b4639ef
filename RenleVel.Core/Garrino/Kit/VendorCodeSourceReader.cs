using System.Text.RegularExpressions;
using RenleVel.Core.Security;

namespace RenleVel.Core.Garrino.Kit;

/// <summary>
/// Recovers the vendor code from a project that was integrated earlier, so the same code is reused
/// instead of a fresh one. The code lives in a string literal inside one of the generated source
/// files; where it is split across several lines, the pieces are joined back together.
/// </summary>
internal static class VendorCodeSourceReader
{
    // Any string literal, including Python's triple-quoted form.
    private static readonly Regex LiteralRegex = new(
        @"""""""[\s\S]*?""""""|'''[\s\S]*?'''|""(?:[^""\\\r\n]|\\.)*""",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Checks only the alphabet, so '=' may appear anywhere and plain words such as "Hello" also
    /// pass; whether the text really decodes is checked after the run is chosen.
    /// </summary>
    private static readonly Regex Base64Only = new("^[A-Za-z0-9+/=]+$", RegexOptions.CultureInvariant);

    // What may legitimately stand between two pieces that are one value split across lines: only
    // concatenation glue. Any other code in between means the literals are separate values.
    private static readonly Regex JoinerOnly =
        new(@"^[\s+\\]*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A run must be at least this long, so that short ordinary strings made only of letters and
    /// digits are never taken for the code.
    /// </summary>
    private const int MinimumLength = 200;

    public static VendorCode Read(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"The vendor code file '{path}' was not found.");
        }

        // A vendor code file is read directly.
        if (Path.GetExtension(path).Equals(".hvc", StringComparison.OrdinalIgnoreCase))
        {
            return VendorCodeFile.Read(path, null);
        }

        var text = File.ReadAllText(path);

        // Every literal is considered, and the code is taken from the longest run of adjacent
        // literals that belong together and hold nothing but Base64 text.
        var best = "";
        var matches = LiteralRegex.Matches(text);
        for (var i = 0; i < matches.Count; i++)
        {
            if (!TryContent(matches[i].Value, out var first))
            {
                continue;
            }

            var run = first;
            var previous = matches[i];
            var j = i + 1;
            while (j < matches.Count)
            {
                // When the source between two literals is more than concatenation glue, the second
                // literal is not a continuation of the first.
                var between = text.AsSpan(previous.Index + previous.Length, matches[j].Index - (previous.Index + previous.Length));
                // A literal that is not pure Base64 also ends the run, even when only glue
                // separates it.
                if (!JoinerOnly.IsMatch(between) || !TryContent(matches[j].Value, out var piece))
                {
                    break;
                }
                run += piece;
                previous = matches[j];
                j++;
            }
            // Strictly longer only, so of two equally long runs the first one in the file is kept.
            if (run.Length > best.Length)
            {
                best = run;
            }
            // The loop's i++ then resumes at j, the literal that ended the run, which may start a
            // run of its own. Example: literals 0, 1 and 2 are joined and 3 breaks, so i becomes 2
            // and the next start is 3.
            i = j - 1;
        }

        // Base64 without whitespace always has a length that is a multiple of 4, so a
        // 201-character run is rejected before decoding.
        if (best.Length < MinimumLength || best.Length % 4 != 0)
        {
            throw new FormatException($"No vendor code was found in '{Path.GetFileName(path)}'.");
        }

        // Decoded data is about 3/4 of the text length, so this buffer is always large enough; a
        // failure means the text is malformed, not that space ran out.
        var bytes = new byte[best.Length];
        if (!Convert.TryFromBase64String(best, bytes, out _))
        {
            throw new FormatException($"The vendor code in '{Path.GetFileName(path)}' is not valid Base64 text.");
        }

        return new VendorCode(best);
    }

    private static bool TryContent(string literal, out string content)
    {
        content = "";
        string inner;
        // Six characters is the shortest triple-quoted literal, three quotes at each end.
        if (literal.Length >= 6 && (literal.StartsWith("\"\"\"", StringComparison.Ordinal) ||
                                    literal.StartsWith("'''", StringComparison.Ordinal)))
        {
            // A triple-quoted literal is often wrapped over several lines for readability; whitespace
            // cannot occur in base64, so the whitespace really is just a wrap.
            inner = new string(literal.Substring(3, literal.Length - 6).Where(c => !char.IsWhiteSpace(c)).ToArray());
        }
        else if (literal.Length >= 2)
        {
            // Escape sequences are kept as written, so a backslash makes the check below fail.
            inner = literal.Substring(1, literal.Length - 2);
        }
        else
        {
            return false;
        }

        // An empty literal never starts or extends a run.
        if (inner.Length == 0 || !Base64Only.IsMatch(inner))
        {
            return false;
        }
        content = inner;
        return true;
    }

}
