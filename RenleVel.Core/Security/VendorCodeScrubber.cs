using System.Text.RegularExpressions;

namespace RenleVel.Core.Security;

/// <summary>Removes vendor codes (long Base64 runs and the run's known code) from text that leaves the machine.</summary>
/// <remarks>
/// A long Base64 run is 200 Base64 characters or more (the limit the plan parser refuses, AiPlanParser), also when it is
/// split into string literals joined by concatenation (<c>"..." + "..."</c>, adjacent literals, line continuations, as
/// vendor-code files and the SDK samples write it) or wrapped over lines that hold nothing else. The whole run becomes
/// <see cref="Placeholder"/>; the quotes around it stay, so source code keeps its shape.
/// </remarks>
public sealed class VendorCodeScrubber
{
    /// <summary>What a vendor code is replaced with.</summary>
    internal const string Placeholder = "[vendor code removed]";

    /// <summary>
    /// Counted over Base64 characters only; quotes, '+' glue and line breaks between pieces do not
    /// count.
    /// </summary>
    private const int MinimumRun = 200;

    /// <summary>
    /// The lookbehind makes a run start where its Base64 stretch starts, never in the middle of
    /// one.
    /// </summary>
    private static readonly Regex Base64Run = new(
        // A piece of 16 or more Base64 characters, then more pieces: the next string literal after quote, glue
        // (whitespace, '+', '\') and quote, or the next line when it holds only Base64 text (up to a quote).
        @"(?<![A-Za-z0-9+/=])[A-Za-z0-9+/=]{16,}" +
        @"(?:[""'][\s+\\]*[""'][A-Za-z0-9+/=]+|[ \t]*\r?\n\s*[A-Za-z0-9+/=]{16,}(?=[ \t]*(?:[""']|\r?\n|$)))*",
        RegexOptions.CultureInvariant);

    private readonly object _gate = new();
    private readonly List<string> _known = [];

    /// <summary>Adds the run's real vendor code to what is always removed.</summary>
    public void RegisterKnownValue(VendorCode code)
    {
        string value = code.Reveal();
        // A blank value would match everywhere, so it is not kept.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        lock (_gate)
        {
            if (!_known.Contains(value, StringComparer.Ordinal))
            {
                _known.Add(value);
            }
        }
    }

    /// <summary><paramref name="text"/> without vendor codes; null gives an empty text.</summary>
    public ScrubResult Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new ScrubResult("");
        }
        lock (_gate)
        {
            // Known codes go first and by exact text, so one shorter than MinimumRun is removed
            // too.
            foreach (string known in _known)
            {
                text = text.Replace(known, Placeholder, StringComparison.Ordinal);
            }
        }
        // A match under 200 counted characters is put back unchanged; the placeholder holds no
        // 16-character run, so it is not matched again.
        text = Base64Run.Replace(text, run =>
            run.Value.Count(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '=') >= MinimumRun ? Placeholder : run.Value);
        return new ScrubResult(text);
    }
}
