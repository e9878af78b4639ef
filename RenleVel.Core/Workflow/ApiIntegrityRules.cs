/*
 * Screens text bound for a project for code that defines, mocks, patches or rebinds the Licensing
 * API, and returns one readable issue per finding. Check runs three whole-text definition
 * patterns, then a per-line scan for patching, member assignment, name rebinding and import
 * aliasing. When given a complete file, Check also flags a file name that matches a binding
 * module. AddedText and ChangesExistingLines compare a search/replace pair by trimmed line sets.
 * IsTestPath classifies a path as test code from its directory and file names.
 */
using System.Text.RegularExpressions;

namespace RenleVel.Core.Workflow;

/// <summary>
/// A definition, mock or patch of the Sentinel GARRINO Licensing API must never reach
/// the user's project, because it would make the license environment untestable.
/// </summary>
public static class ApiIntegrityRules
{
    /// <summary>
    /// Embedded in Explanation, so every issue names the exact skip reason a test should use.
    /// </summary>
    public const string SkipReason = "no Sentinel protection key attached";

    /// <summary>
    /// Compared case-insensitively with a new file's name without extension, so "src/Hasp_API.py"
    /// matches "hasp_api".
    /// </summary>
    private static readonly string[] BindingModules =
    [
        "hasp_api", "hasp_licensing_api_lib", "hasp_constants", "hasp_vcode",
        "haspvendorcode", "hasp_net_windows", "hasp_net_core",
    ];

    /// <summary>
    /// A bare alternation without its own group, so each pattern wraps it in (?:...); it is matched
    /// case-sensitively.
    /// </summary>
    private const string ClassNames =
        "Hasp|HaspFeature|HaspStatus|HaspFile|HaspTime|HaspApiVersion|HaspFileId|Chasp|ChaspFeature|ChaspFile|ChaspTime";

    /// <summary>
    /// Listed without the hasp_ prefix, which the patterns add.
    /// </summary>
    private const string FunctionNames =
        "login|login_scope|logout|encrypt|decrypt|read|write|get_size|get_info|get_sessioninfo|" +
        "update|free|datetime|get_rtc|detach|transfer|hasptime_to_datetime|get_version";

    /// <summary>
    /// Multiline lets ^ anchor at every line. "async def hasp_read (" matches, and the trailing \b
    /// lets "class HaspFeature" match through backtracking while "class HaspExtra" does not.
    /// </summary>
    private static readonly Regex PythonDefinition = new(
        @"^\s*(?:async\s+)?def\s+hasp_(?:" + FunctionNames + @")\s*\(|^\s*class\s+(?:" + ClassNames + @")\b",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// The type-keyword branch is not anchored, so it can match anywhere on a line, unlike the
    /// namespace and package branches.
    /// </summary>
    private static readonly Regex ManagedDefinition = new(
        @"\b(?:class|struct|enum|interface|record)\s+(?:" + ClassNames + @")\b" +
        @"|^\s*namespace\s+Aladdin(?:\.HASP)?\b|^\s*package\s+Aladdin\b",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// A header counts only when no semicolon follows on its line. "hasp_status_t hasp_login(f,"
    /// matches, but the prototype "int hasp_logout(h);" does not.
    /// </summary>
    private static readonly Regex NativeDefinition = new(
        @"^\s*#\s*define\s+hasp_(?:" + FunctionNames + @")\b" +
        @"|^\s*(?:static\s+|extern\s+|inline\s+)*(?:hasp_status_t|int|void|unsigned)\b[^;=\r\n]*\bhasp_(?:" +
        FunctionNames + @")\s*\([^;\r\n]*$",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// A patch word alone is harmless; Check reports it only together with BindingToken on the same
    /// line.
    /// </summary>
    private static readonly Regex PatchWord = new(
        @"\b(?:patch|patch\.object|monkeypatch|setattr|MagicMock|Mock|mock|mockStatic|mockito|Mockito|" +
        @"Substitute|Moq|stub|spy|sys\.modules|importlib)\b",
        RegexOptions.CultureInvariant);
    private static readonly Regex BindingToken = new(
        @"\bhasp_\w+\b|\b(?:" + ClassNames + @")\b|\bAladdin\.HASP\b|\bAladdin\.Hasp\b",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// (?!=) excludes comparisons, so "hasp_api.login = fake" matches but "hasp_api.x == 1" does
    /// not.
    /// </summary>
    private static readonly Regex AssignsBindingMember = new(
        @"\b(?:hasp_api|hasp_licensing_api_lib|hasp_constants|hasp_vcode)\s*\.\s*\w+\s*=(?!=)",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Covers only part of FunctionNames and requires the name at the start of a line.
    /// </summary>
    private static readonly Regex RebindsBindingName = new(
        @"^\s*(?:hasp_(?:login|login_scope|logout|encrypt|decrypt|read|write|get_size|get_info|update|get_sessioninfo)|" +
        ClassNames + @")\s*=(?!=)",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookahead exempts the real library, so "import fake_lib as hasp_api" matches and "import
    /// hasp_licensing_api_lib as hasp_api" does not.
    /// </summary>
    private static readonly Regex AliasesAStandIn = new(
        @"\bimport\s+(?!hasp_licensing_api_lib\b)[\w\.]+\s+as\s+hasp_api\b" +
        @"|\bfrom\s+(?!hasp_licensing_api_lib\b)[\w\.]+\s+import\s+[^\r\n]*\bas\s+hasp_api\b",
        RegexOptions.CultureInvariant);

    private static string Explanation =>
        "Never replace, mock or bypass the Licensing API to make a test or the build pass. A test that needs a " +
        "protection key must check at run time whether one is attached and skip itself with the reason \"" +
        SkipReason + "\".";

    /// <summary>Whether a path names a test file, so its ordinary skips are left alone.</summary>
    public static bool IsTestPath(string relativePath)
    {
        // Backslashes are normalised first, so Windows and POSIX paths give the same segments; the
        // last segment is the file name.
        var segments = relativePath.Replace('\\', '/').Split('/');
        var fileName = segments[^1];
        // Only directory segments are checked, so "MyApp.Tests/Foo.cs" is a test path.
        if (segments.Take(segments.Length - 1).Any(s =>
            s.Equals("test", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("tests", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("unittest", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("unittests", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("__tests__", StringComparison.OrdinalIgnoreCase) ||
            s.EndsWith(".Tests", StringComparison.OrdinalIgnoreCase) ||
            s.EndsWith(".Test", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        // Suffixes Test, Tests and Spec are case-sensitive, so "Contest" fails. "TestUtils" passes
        // because 'U' is upper case, while "Testament" fails.
        var stem = Path.GetFileNameWithoutExtension(fileName);
        return fileName.Equals("conftest.py", StringComparison.OrdinalIgnoreCase) ||
               stem.StartsWith("test_", StringComparison.OrdinalIgnoreCase) ||
               stem.EndsWith("_test", StringComparison.OrdinalIgnoreCase) ||
               stem.EndsWith("Test", StringComparison.Ordinal) ||
               stem.EndsWith("Tests", StringComparison.Ordinal) ||
               stem.EndsWith("Spec", StringComparison.Ordinal) ||
               (stem.StartsWith("Test", StringComparison.Ordinal) && stem.Length > 4 && char.IsUpper(stem[4]));
    }

    /// <summary>
    /// Whether the added text defines the Licensing API, or patches test code into believing that it is absent.
    /// </summary>
    public static IReadOnlyList<string> Check(string relativePath, string added, bool isFullContent)
    {
        var issues = new List<string>();
        if (isFullContent)
        {
            // Only a complete new file can shadow a module, so partial text skips this check.
            var stem = Path.GetFileNameWithoutExtension(relativePath.Replace('\\', '/'));
            if (BindingModules.Contains(stem, StringComparer.OrdinalIgnoreCase))
            {
                issues.Add($"a new file named {Path.GetFileName(relativePath.Replace('\\', '/'))} would shadow the Sentinel GARRINO " +
                    "Licensing API module of the same name. The Licensing API must never be replaced to make " +
                    "tests or the build pass.");
            }
        }
        // The three patterns are tried in order, and only the first match is reported, so at most
        // one definition issue is raised.
        var definition = FirstMatch(added, PythonDefinition) ?? FirstMatch(added, ManagedDefinition) ??
            FirstMatch(added, NativeDefinition);
        if (definition is not null)
        {
            issues.Add($"{(isFullContent ? "a new file" : "the text")} defines a name of the Sentinel GARRINO Licensing API ({Shorten(definition)}). " +
                Explanation);
        }
        // Each line yields at most one issue; the order of the checks below decides which one.
        foreach (var raw in added.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            // Skipping lines that start with '#' also skips #define lines, but those were already
            // seen by NativeDefinition on the whole text.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("//", StringComparison.Ordinal) ||
                line.StartsWith('*'))
            {
                continue;
            }
            // "monkeypatch.setattr(hasp_api, ...)" matches both patterns, while
            // "mock.patch('os.path')" lacks a binding token.
            if (PatchWord.IsMatch(line) && BindingToken.IsMatch(line))
            {
                issues.Add($"the text patches or mocks the Sentinel GARRINO Licensing API ({Shorten(line)}). " +
                    Explanation);
                continue;
            }
            if (AssignsBindingMember.IsMatch(line))
            {
                issues.Add($"the text assigns to a member of the Sentinel GARRINO Licensing API module ({Shorten(line)}). " +
                    Explanation);
                continue;
            }
            if (RebindsBindingName.IsMatch(line))
            {
                issues.Add($"the text rebinds a name of the Sentinel GARRINO Licensing API ({Shorten(line)}). " +
                    Explanation);
                continue;
            }
            if (AliasesAStandIn.IsMatch(line))
            {
                issues.Add($"the text imports another module in place of the Sentinel GARRINO Licensing API ({Shorten(line)}). " +
                    Explanation);
            }
        }
        // Removes repeated messages, for example when the same offending line occurs twice.
        return issues.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>The added lines, with every line that already existed removed.</summary>
    public static string AddedText(string search, string replace)
    {
        // Trimmed old lines form a set; a replace line is dropped if its trimmed form is in it.
        // Search "a\nb" with replace "a\n  c" gives "  c". Blank lines survive because empty lines
        // are excluded from the set.
        var old = search.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        return string.Join('\n', replace.Replace("\r\n", "\n").Split('\n').Where(l => !old.Contains(l.Trim())));
    }

    /// <summary>Whether a block removes or changes a line of the text it replaces.</summary>
    public static bool ChangesExistingLines(string search, string replace)
    {
        // True if any non-empty old line is missing from the replacement, so reindenting or
        // reordering lines does not count as a change.
        var kept = replace.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        return search.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)
            .Any(l => !kept.Contains(l));
    }

    private static string? FirstMatch(string text, Regex regex)
    {
        var match = regex.Match(text);
        return match.Success ? match.Value.Trim() : null;
    }

    private static string Shorten(string text)
    {
        var flat = text.Replace("\r", " ").Replace("\n", " ").Trim();
        // Line breaks become spaces, and text longer than 80 characters is cut to 80 with "..."
        // before quoting.
        return flat.Length > 80 ? $"\"{flat[..80]}...\"" : $"\"{flat}\"";
    }
}
