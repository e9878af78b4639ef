using System.Net;
using System.Text.RegularExpressions;
using RenleVel.Core.Garrino;

namespace RenleVel.Core.Workflow;

/// <summary>Picks Sentinel GARRINO samples and API pages of a language for a prompt.</summary>
/// <remarks>
/// The samples come first (the installation's own example of the API in use), then the HTML pages of the language's
/// documentation as text, those that name the most requested functions first. Whatever does not fit the budget is
/// left out whole; only a sample that alone is larger than the budget is shortened. Citations are paths relative to
/// the installation, written with backslashes like the rest of the assistant's GARRINO paths.
/// </remarks>
internal static class GarrinoReferenceMaterial
{
    private const string Shortened = "\n... (shortened)";

    private static readonly Regex Hidden = new(@"<(script|style|head)\b[\s\S]*?</\1\s*>|<!--[\s\S]*?-->", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Pre = new(@"<pre\b[^>]*>([\s\S]*?)</pre\s*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex LineBreak = new(@"<br\s*/?>|</?(p|div|h[1-6]|tr|table|ul|ol|dl|dt|dd|section|article|blockquote)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex ListItem = new(@"<li\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Cell = new(@"</t[dh]\s*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Tag = new(@"<[^>]*>", RegexOptions.CultureInvariant);

    /// <summary>Samples and pages, preferring those about <paramref name="functions"/>, within <paramref name="budget"/> characters.</summary>
    public static IReadOnlyList<GarrinoReference> Collect(GarrinoInstallation garrino, ProjectLanguage language,
        IReadOnlyList<string> functions, int budget)
    {
        ArgumentNullException.ThrowIfNull(garrino);
        if (garrino.Root is null || !garrino.Languages.TryGetValue(language, out var support))
        {
            return [];
        }

        // Names shorter than three characters are dropped so that tiny tokens do not score nearly
        // every text.
        var names = functions.Select(FunctionName).Where(n => n.Length >= 3).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var result = new List<GarrinoReference>();
        var left = budget;

        // Order is numbered after unreadable samples are dropped, so samples tied on score keep
        // the installation's order.
        var samples = support.SampleFiles
            .Select(f => (Citation: f.RelativePath, Text: Read(f.Path)))
            .Where(s => s.Text is not null)
            .Select((s, i) => (s.Citation, Text: s.Text!, Order: i))
            .OrderByDescending(s => Score(s.Text, s.Citation, names)).ThenBy(s => s.Order);
        foreach (var (citation, text, _) in samples)
        {
            var fitted = text;
            // Only a sample that would be the first added is shortened, and only if the marker
            // fits. With 1000 left, the cut is at the last newline at or before index 984, so the
            // result is at most 984 + 16 = 1000.
            if (fitted.Length > left && result.Count == 0 && left > Shortened.Length)
            {
                var cut = fitted.LastIndexOf('\n', left - Shortened.Length);
                // With no newline, or one only at index 0, the text is cut hard at left - 16.
                fitted = fitted[..(cut > 0 ? cut : left - Shortened.Length)] + Shortened;
            }

            // A sample that does not fit is skipped, but a later, smaller one can still be added.
            if (fitted.Length <= left)
            {
                result.Add(new GarrinoReference(citation, "sample", fitted));
                left -= fitted.Length;
            }
        }

        // Pages are never shortened. A tie on score falls back to citation order, so the choice is
        // repeatable.
        var pages = Pages(support.DocRoot)
            .Select(p => (Citation: Citation(garrino.Root, p), Text: Read(p) is { } html ? HtmlToText(html) : null))
            .Where(p => !string.IsNullOrWhiteSpace(p.Text))
            .Select(p => (p.Citation, Text: p.Text!))
            .OrderByDescending(p => Score(p.Text, p.Citation, names)).ThenBy(p => p.Citation, StringComparer.OrdinalIgnoreCase);
        foreach (var (citation, text) in pages)
        {
            if (text.Length <= left)
            {
                result.Add(new GarrinoReference(citation, "documentation", text));
                left -= text.Length;
            }
        }

        return result;
    }

    /// <summary>HTML as plain text: the blocks on lines of their own, tags dropped, entities decoded, blank runs closed up.</summary>
    internal static string HtmlToText(string html)
    {
        // Script, style, head and comments go first, so none of their text reaches the output.
        var text = Hidden.Replace(html, "");

        // Preformatted code keeps its lines and spaces: it is set aside and put back after the rest is tidied.
        var kept = new List<string>();
        text = Pre.Replace(text, m =>
        {
            kept.Add(WebUtility.HtmlDecode(Tag.Replace(m.Groups[1].Value, "")).Replace("\r\n", "\n").Trim('\n'));
            return "\n\u0001" + (kept.Count - 1) + "\u0001\n";
        });

        text = LineBreak.Replace(text, "\n");
        text = ListItem.Replace(text, "\n- ");
        text = Cell.Replace(text, " | ");
        // Entities are decoded only after tags are stripped, so "&lt;b&gt;" stays as the text
        // "<b>" instead of being removed.
        text = WebUtility.HtmlDecode(Tag.Replace(text, ""));

        var lines = new List<string>();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = Regex.Replace(raw, @"[ \t\u00a0]+", " ").Trim().TrimEnd('|').TrimEnd();
            // Leading blank lines are dropped, and any run of blank lines closes up to one.
            if (line.Length == 0 && (lines.Count == 0 || lines[^1].Length == 0))
            {
                continue;
            }

            // Putting the blocks back after the collapsing keeps their inner spaces and line
            // breaks.
            lines.Add(Regex.Replace(line, "\u0001(\\d+)\u0001", m => kept[int.Parse(m.Groups[1].Value)]));
        }

        return string.Join("\n", lines).Trim();
    }

    /// <summary>The documentation pages: the one file, or every HTML page under the folder.</summary>
    private static IEnumerable<string> Pages(string? docRoot)
    {
        if (docRoot is null)
        {
            return [];
        }

        // A docRoot that is a file is taken as the one page.
        if (File.Exists(docRoot))
        {
            return [docRoot];
        }

        try
        {
            // The "*.htm*" pattern can match more than .htm and .html, so the Where narrows it.
            // ToList runs inside the try, so errors while listing are caught here.
            return Directory.Exists(docRoot)
                ? Directory.EnumerateFiles(docRoot, "*.htm*", SearchOption.AllDirectories)
                    .Where(p => p.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
                    .ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>The function's bare name: <c>HaspStatus Login(string vendorCode)</c> and <c>Hasp.Login</c> give <c>Login</c>.</summary>
    private static string FunctionName(string function)
    {
        var name = function.Split('(')[0].Trim();
        // "Hasp::Login(int)" also gives "Login". A name with no separator is returned whole.
        return name[(name.LastIndexOfAny([' ', '.', ':', '>']) + 1)..];
    }

    /// <summary>How much a text is about the functions: every function it names, and more for a name in its file name.</summary>
    private static int Score(string text, string citation, IReadOnlyList<string> names)
    {
        // A name in the text scores 1 and in the file name 2. Names Login and Logout against
        // "Login.html" naming both score 3 + 1 = 4.
        var file = citation[(citation.LastIndexOfAny(['\\', '/']) + 1)..];
        return names.Sum(n =>
            (Regex.IsMatch(text, @"\b" + Regex.Escape(n) + @"\b", RegexOptions.IgnoreCase) ? 1 : 0)
            + (file.Contains(n, StringComparison.OrdinalIgnoreCase) ? 2 : 0));
    }

    /// <summary>
    /// Backslashes on every platform, so the separator does not depend on where it runs.
    /// </summary>
    private static string Citation(string root, string path) => Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '\\');

    private static string? Read(string path)
    {
        try
        {
            return File.ReadAllText(path).Replace("\r\n", "\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
