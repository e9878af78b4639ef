using System.Text.RegularExpressions;
using RenleVel.Core.Workflow;

namespace RenleVel.Core.Inspection;

/// <summary>Line scans of source files: entry points, settings I/O, GARRINO API use and the assistant's markers.</summary>
/// <remarks>
/// Every hit is reported with its 1-based line, a <see cref="CodeLocationKinds"/> kind and the trimmed line as
/// snippet. Comment lines are not code and are skipped, except by <see cref="FindMarkers"/>, which looks for
/// comments. Very long lines (minified or generated text) are skipped too.
/// </remarks>
internal static class SourceScanner
{
    /// <summary>C and C++ source and header extensions, with the dot.</summary>
    public static readonly HashSet<string> CFamilyExtensions =
        new([".c", ".h", ".cpp", ".cc", ".cxx", ".hpp", ".hh", ".hxx"], StringComparer.OrdinalIgnoreCase);

    /// <summary>The comment the assistant puts next to its own Licensing API code (PromptBuilder, rule 9).</summary>
    public const string CodeMarkerText = "Sentinel GARRINO integration (GARRINO Integration Assistant)";

    /// <summary>The dateless start of the comment next to a change in GARRINO code the assistant did not write
    /// (<see cref="PromptInstructions.ReuseMarkerText"/>).</summary>
    private static readonly string ReuseMarkerStart = PromptInstructions.ReuseMarkerText(DateOnly.MinValue).Split(';')[0];

    private const int MaxLineLength = 1000;
    private const int MaxSnippetLength = 200;
    private const RegexOptions Options = RegexOptions.CultureInvariant | RegexOptions.Compiled;

    /// <summary>A Licensing API call: a C or Python function, a new .NET/Java/C++ object, a C++ object declaration, or a
    /// session method called on a variable named after the API.</summary>
    private static readonly Regex GarrinoCall = new(
        @"\b(?<symbol>hasp_[a-z_]+)\s*\(" +
        @"|\bnew\s+(?<symbol>(?:Chasp|Hasp)(?:Feature|File|Time)?)\s*\(" +
        @"|\b(?<symbol>Chasp(?:Feature|File|Time)?)\s+\w+\s*\(" +
        @"|\b\w*[Hh]asp\w*\s*(?:\.|->)\s*(?<symbol>[Ll]ogin(?:Scope|_scope)?|[Ll]ogout|[Ee]ncrypt|[Dd]ecrypt|[Gg]et[Ff]ile|[Gg]et[Rr]tc|" +
        @"[Gg]et[Ss]ession[Ii]nfo|getSize|[Rr]ead|[Ww]rite)\s*\(",
        Options);

    /// <summary>
    /// Unlike GarrinoCall, the member form accepts a login on any receiver, not only one named
    /// after the API.
    /// </summary>
    private static readonly Regex GarrinoLogin = new(
        @"\bhasp_login(?:_scope)?\s*\(|(?:\.|->)\s*[Ll]ogin(?:Scope|_scope)?\s*\(", Options);

    /// <summary>A string literal in double or single quotes; a call written inside text is no call.</summary>
    private static readonly Regex StringLiteral = new(@"""(?:[^""\\]|\\.)*""|'(?:[^'\\]|\\.)*'", Options);

    private static readonly Regex PythonDefinition = new(@"^\s*(?:async\s+)?def\s+(?<name>\w+)\s*\(", Options);

    /// <summary>A function or method definition in C, C++, C# or Java: type and modifier words, then the name and its
    /// parameter list, not ended by a semicolon (which a prototype or a call would be) unless by an expression body.</summary>
    private static readonly Regex Definition = new(
        @"^\s*(?!(?:return|else|new|throw|await|if|while|for|foreach|switch|case|using|lock|catch|delete|goto|yield|var)\b)" +
        @"(?:[\w<>\[\],.?*&]+\s+|[\w<>\[\]]+[*&]+\s*)+(?:(?<owner>\w+)::)?(?<name>[A-Za-z_]\w*)\s*(?:<[^>()]*>)?\s*" +
        @"\((?:[^;]*$|[^)]*\)\s*=>)",
        Options);

    /// <summary>
    /// A semicolon after the opening parenthesis marks a prototype such as int main(void);, which
    /// is not matched.
    /// </summary>
    private static readonly Regex NativeMain = new(
        @"^\s*(?:extern\s+""C""\s+)?(?:static\s+)?(?:int|INT|void|auto)\s+(?:(?:WINAPI|APIENTRY|CALLBACK|PASCAL|__stdcall|__cdecl)\s+)?" +
        @"(?<name>main|wmain|_tmain|WinMain|wWinMain|_tWinMain)\s*\([^;]*$",
        Options);

    /// <summary>
    /// An attribute such as [STAThread] may precede the modifiers on the same line.
    /// </summary>
    private static readonly Regex CSharpMain = new(
        @"^\s*(?:\[[^\]]*\]\s*)?(?:(?:public|private|internal|protected|static|async|unsafe)\s+)+" +
        @"(?:void|int|Task|Task\s*<\s*int\s*>|System\.Threading\.Tasks\.Task(?:\s*<\s*int\s*>)?)\s+Main\s*\(",
        Options);

    private static readonly Regex ApplicationRun = new(@"\bApplication\.Run\s*\(", Options);

    /// <summary>Lines of a C# file that come before any statement: using directives, extern aliases, assembly attributes.</summary>
    private static readonly Regex CSharpPreamble = new(
        @"^\s*(?:(?:global\s+)?using\s+(?:static\s+)?[\w.]+(?:\s*=\s*[^;]+)?\s*;|extern\s+alias\s+\w+\s*;|\[\s*(?:assembly|module)\s*:)",
        Options);

    /// <summary>What a C# file that has no top-level statements starts with.</summary>
    private static readonly Regex CSharpDeclaration = new(
        @"^\s*(?:namespace|class|struct|record|interface|enum|delegate|public|internal|private|protected|static|sealed|abstract|" +
        @"partial|file|readonly|unsafe|ref)\s|^\s*\[",
        Options);

    /// <summary>
    /// This accepts String[] args, String... args and String args[].
    /// </summary>
    private static readonly Regex JavaMain = new(
        @"^\s*(?:(?:public|static|final|synchronized)\s+)+void\s+main\s*\(\s*(?:final\s+)?String\s*(?:\[\s*\]|\.\.\.)?\s*\w+\s*(?:\[\s*\])?\s*\)",
        Options);

    /// <summary>
    /// The backreference requires the same quote on both sides of __main__. Both operand orders and
    /// optional parentheses are accepted.
    /// </summary>
    private static readonly Regex PythonMainGuard = new(
        @"^\s*if\s+\(?\s*(?:__name__\s*==\s*(['""])__main__\1|(['""])__main__\2\s*==\s*__name__)\s*\)?\s*:", Options);

    /// <summary>
    /// The lookahead keeps &lt;Application.Resources&gt; and longer tag names from matching.
    /// </summary>
    private static readonly Regex XamlApplication = new(@"<Application(?=[\s>])", Options);

    /// <summary>
    /// Brackets are not allowed inside the name, which excludes [[array]] tables; a trailing #
    /// comment is allowed.
    /// </summary>
    private static readonly Regex TomlSection = new(@"^\s*\[(?<name>[^\[\]]+)\]\s*(?:#.*)?$", Options);

    /// <summary>
    /// The key may be bare or quoted, and the target is the quoted value: app = "pkg.cli:main"
    /// gives pkg.cli:main.
    /// </summary>
    private static readonly Regex TomlScript = new(@"^\s*(?<name>""[^""]+""|[\w.-]+)\s*=\s*[""'](?<target>[^""']+)[""']", Options);

    /// <summary>
    /// There are no word boundaries, so these words also match inside longer names such as
    /// AppConfig, reconfigure or UserOptions.
    /// </summary>
    private static readonly Regex SettingsWord = new(
        @"settings?|config|prefs|preferences|options|\.ini\b|\.cfg\b", RegexOptions.IgnoreCase | Options);

    /// <summary>Writing a file, with the API as symbol.</summary>
    private static readonly Regex FileWrite = new(
        @"(?<symbol>\bFile\.(?:WriteAll(?:Text|Bytes|Lines)|AppendAll(?:Text|Lines)|Create|CreateText|OpenWrite)(?:Async)?)\s*\(" +
        @"|\bnew\s+(?<symbol>StreamWriter|FileWriter|FileOutputStream|BufferedWriter|PrintWriter|(?:std::)?ofstream)\b" +
        @"|(?<symbol>\b(?:std::)?w?ofstream)\b" +
        @"|(?<symbol>\bFiles\.(?:write|writeString|newBufferedWriter|newOutputStream))\s*\(" +
        @"|(?<symbol>\bWritePrivateProfile\w*)\s*\(" +
        @"|(?<symbol>\b(?:json|pickle|yaml|toml)\.(?:safe_)?dump)\s*\(" +
        @"|(?<symbol>\.write_(?:text|bytes))\s*\(",
        Options);

    /// <summary>Reading a file, with the API as symbol.</summary>
    private static readonly Regex FileRead = new(
        @"(?<symbol>\bFile\.(?:ReadAll(?:Text|Bytes|Lines)|ReadLines|OpenRead|OpenText)(?:Async)?)\s*\(" +
        @"|\bnew\s+(?<symbol>StreamReader|FileReader|FileInputStream|BufferedReader|(?:std::)?ifstream)\b" +
        @"|(?<symbol>\b(?:std::)?w?ifstream)\b" +
        @"|(?<symbol>\bFiles\.(?:readAllBytes|readAllLines|readString|newBufferedReader|newInputStream|lines))\s*\(" +
        @"|(?<symbol>\bGetPrivateProfile\w*)\s*\(" +
        @"|(?<symbol>\b(?:json|pickle|yaml|toml)\.(?:safe_)?load)\s*\(" +
        @"|(?<symbol>\.read_(?:text|bytes))\s*\(",
        Options);

    /// <summary>fopen and Python's open: the mode decides between a write and a read (no mode in Python reads).</summary>
    private static readonly Regex OpenCall = new(
        @"(?<![\w.])(?<symbol>fopen(?:_s)?|_wfopen(?:_s)?|open)\s*\((?<args>[^;\r\n]*)", Options);

    /// <summary>
    /// The mode is the first quoted r/w/a/x string after a comma or after mode=, with an optional L
    /// or u prefix. For example, fopen(p, "rb") gives rb and open(p, mode="w") gives w.
    /// </summary>
    private static readonly Regex OpenMode = new(@"(?:,|mode\s*=)\s*[Lu]?[""'](?<mode>[rwax][bt+]*)[""']", Options);

    /// <summary>Adds a <see cref="CodeLocation"/> for every GARRINO API call in <paramref name="lines"/>.</summary>
    public static void FindGarrinoUsage(string rel, string[] lines, List<CodeLocation> into)
    {
        ForEachCodeLine(lines, (i, line) =>
        {
            // Without this, a definition such as def hasp_login(...) would match as a call.
            if (PythonDefinition.IsMatch(line))
            {
                return;
            }

            var match = GarrinoCall.Match(WithoutStrings(line));
            if (match.Success)
            {
                into.Add(Location(rel, i, CodeLocationKinds.GarrinoUsage, line, match.Groups["symbol"].Value));
            }
        });
    }

    /// <summary>Whether the file carries the assistant's code marker and its integration (reuse) marker.</summary>
    /// <remarks>The code marker (<see cref="CodeMarkerText"/>) sits next to code the assistant wrote; the integration marker
    /// (<see cref="PromptInstructions.ReuseMarkerText"/>, with any date) next to GARRINO code of the vendor that a run
    /// extended with the vendor's approval.</remarks>
    public static (bool HasCodeMarker, bool HasIntegrationMarker) FindMarkers(string[] lines) =>
        (lines.Any(l => l.Contains(CodeMarkerText, StringComparison.OrdinalIgnoreCase)),
         lines.Any(l => l.Contains(ReuseMarkerStart, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Whether the lines call a GARRINO login.</summary>
    public static bool HasLogin(string[] lines) => lines.Any(l => IsCode(l) && GarrinoLogin.IsMatch(WithoutStrings(l)));

    /// <summary>Adds the program's entry points (main, application start, scripts).</summary>
    public static void FindEntryPoints(string rel, string ext, string[] lines, List<CodeLocation> into)
    {
        // This expects '/' separators. When there is none, LastIndexOf gives -1 and the whole path
        // is the name.
        var name = rel[(rel.LastIndexOf('/') + 1)..];
        switch (ext)
        {
            // Header extensions are not searched for main.
            case ".c" or ".cpp" or ".cc" or ".cxx":
                ForEachCodeLine(lines, (i, line) =>
                {
                    var match = NativeMain.Match(line);
                    if (match.Success)
                    {
                        // WinMain and _tWinMain both map to WinMain.
                        var kind = match.Groups["name"].Value switch
                        {
                            "main" => CodeLocationKinds.Main,
                            "wmain" => CodeLocationKinds.WMain,
                            "_tmain" => CodeLocationKinds.TMain,
                            "wWinMain" => CodeLocationKinds.WWinMain,
                            _ => CodeLocationKinds.WinMain,
                        };
                        into.Add(Location(rel, i, kind, line, match.Groups["name"].Value));
                    }
                });
                break;

            case ".cs":
                ForEachCodeLine(lines, (i, line) =>
                {
                    // The regex accepts any mix of modifiers, with or without static, so this
                    // check keeps only a static Main as an entry point.
                    if (CSharpMain.IsMatch(line) && line.Contains("static", StringComparison.Ordinal))
                    {
                        into.Add(Location(rel, i, CodeLocationKinds.CSharpMain, line, "Main"));
                    }
                    else if (ApplicationRun.IsMatch(line))
                    {
                        // This is checked only when the line is not a static Main, so a one-line
                        // Main that calls Application.Run is reported once, as Main.
                        into.Add(Location(rel, i, CodeLocationKinds.ApplicationRun, line));
                    }
                });
                // Top-level statements are reported once per file, at their first statement.
                if (FirstStatement(lines) is { } statement)
                {
                    into.Add(Location(rel, statement, CodeLocationKinds.TopLevelStatements, lines[statement]));
                }
                break;

            case ".java":
                ForEachCodeLine(lines, (i, line) =>
                {
                    if (JavaMain.IsMatch(line) && line.Contains("static", StringComparison.Ordinal))
                    {
                        into.Add(Location(rel, i, CodeLocationKinds.JavaMain, line, "main"));
                    }
                });
                break;

            case ".py":
                if (name.Equals("__main__.py", StringComparison.OrdinalIgnoreCase))
                {
                    into.Add(Location(rel, 0, CodeLocationKinds.PythonMainModule, lines.Length > 0 ? lines[0] : ""));
                }
                ForEachCodeLine(lines, (i, line) =>
                {
                    if (PythonMainGuard.IsMatch(line))
                    {
                        into.Add(Location(rel, i, CodeLocationKinds.PythonMainGuard, line));
                    }
                });
                break;

            case ".xaml":
                // Only the first <Application line of the file is reported.
                int application = Array.FindIndex(lines, l => XamlApplication.IsMatch(l));
                if (application >= 0)
                {
                    into.Add(Location(rel, application, CodeLocationKinds.AppXaml, lines[application]));
                }
                break;

            case ".toml" when name.Equals("pyproject.toml", StringComparison.OrdinalIgnoreCase):
                string? section = null;
                for (int i = 0; i < lines.Length; i++)
                {
                    var header = TomlSection.Match(lines[i]);
                    if (header.Success)
                    {
                        // The name is trimmed so that [ project.scripts ] also matches the names
                        // below.
                        section = header.Groups["name"].Value.Trim();
                        continue;
                    }

                    var script = TomlScript.Match(lines[i]);
                    // Entries before the first header, where section is null, or in any other
                    // section are ignored.
                    if (section is "project.scripts" or "project.gui-scripts" && script.Success)
                    {
                        into.Add(Location(rel, i, CodeLocationKinds.PythonScript, lines[i], script.Groups["target"].Value));
                    }
                }
                break;
        }
    }

    /// <summary>Adds the places where settings are saved or loaded.</summary>
    /// <remarks>
    /// A save or load point is the definition of a function whose name says it saves or loads settings (SaveSettings,
    /// load_config), or a plain Save/Load in a settings class or file. A file write or read counts when the line names
    /// settings, the file is a settings file, or the line lies in such a save or load function.
    /// </remarks>
    public static void FindSettings(string rel, string ext, string[] lines, List<CodeLocation> into)
    {
        var stem = Path.GetFileNameWithoutExtension(rel);
        // This is a substring match on the file stem: in AppConfig.cs or user_prefs.py every file
        // access counts as settings I/O.
        bool settingsFile = SettingsWord.IsMatch(stem);
        bool python = ext == ".py";
        // This holds the kind of the last definition seen. It stays set until the next definition
        // line, since the end of a function is not tracked.
        string? inside = null;

        ForEachCodeLine(lines, (i, line) =>
        {
            var definition = python ? PythonDefinition.Match(line) : Definition.Match(line);
            if (definition.Success)
            {
                var owner = definition.Groups["owner"].Value;
                var name = definition.Groups["name"].Value;
                // In C++, AppSettings::Save has an owner that names settings, so the bare Save
                // counts and the symbol reads "AppSettings::Save".
                inside = SettingsKind(name, settingsFile || (owner.Length > 0 && SettingsWord.IsMatch(owner)));
                if (inside is not null)
                {
                    into.Add(Location(rel, i, inside, line, owner.Length > 0 ? owner + "::" + name : name));
                }
                // A definition line is never also checked for file access.
                return;
            }

            bool aboutSettings = settingsFile || inside is not null || SettingsWord.IsMatch(line);
            var (kind, symbol) = FindFileAccess(line, python);
            // The Windows profile APIs read and write INI files, so they count even without any
            // settings word.
            if (kind is not null && (aboutSettings || symbol.Contains("PrivateProfile", StringComparison.Ordinal)))
            {
                into.Add(Location(rel, i, kind, line, symbol));
            }
        });
    }

    /// <summary>Save or load, from a function name: a save or load verb together with a settings word, or the verb alone
    /// when the owner (class or file) is about settings.</summary>
    private static string? SettingsKind(string name, bool ownerIsSettings)
    {
        // Underscores are dropped so both naming styles compare alike: load_config becomes
        // loadconfig and OnSaveSettings becomes onsavesettings. The verb must open the name, after
        // an optional "on", so settingsSave yields null.
        var words = name.ToLowerInvariant().Replace("_", "");
        bool settings = ownerIsSettings || SettingsWord.IsMatch(words);
        if (!settings)
        {
            return null;
        }

        if (Regex.IsMatch(words, "^(?:on)?(?:save|write|store|persist)"))
        {
            return CodeLocationKinds.SettingsSave;
        }

        return Regex.IsMatch(words, "^(?:on)?(?:load|read|restore)") ? CodeLocationKinds.SettingsLoad : null;
    }

    private static (string? Kind, string Symbol) FindFileAccess(string line, bool python)
    {
        // Writes are tried before reads, so a line that does both is reported as a write.
        var write = FileWrite.Match(line);
        if (write.Success)
        {
            return (CodeLocationKinds.SettingsFileWrite, write.Groups["symbol"].Value);
        }

        var read = FileRead.Match(line);
        if (read.Success)
        {
            return (CodeLocationKinds.SettingsFileRead, read.Groups["symbol"].Value);
        }

        var open = OpenCall.Match(line);
        // A bare open( counts only in Python; other languages count only the fopen forms. The
        // lookbehind has already dropped obj.open( and names that merely end in open.
        if (open.Success && (python || open.Groups["symbol"].Value != "open"))
        {
            var mode = OpenMode.Match(open.Groups["args"].Value);
            // A mode that starts with anything but r, or that holds a plus, writes: "w", "ab" and
            // "r+" are writes and "rb" is a read. When no mode is found, as in open(path) or a
            // mode passed in a variable, the call counts as a read.
            return (mode.Success && (mode.Groups["mode"].Value[0] != 'r' || mode.Groups["mode"].Value.Contains('+')) ? CodeLocationKinds.SettingsFileWrite : CodeLocationKinds.SettingsFileRead,
                open.Groups["symbol"].Value);
        }

        return (null, "");
    }

    /// <summary>The index of the first statement of a C# file with top-level statements, or null when the file starts
    /// with a declaration (or holds nothing but directives and comments).</summary>
    private static int? FirstStatement(string[] lines)
    {
        bool inComment = false;
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (inComment)
            {
                var end = line.IndexOf("*/", StringComparison.Ordinal);
                if (end < 0)
                {
                    continue;
                }

                inComment = false;
                line = line[(end + 2)..].Trim();
            }

            if (line.StartsWith("/*", StringComparison.Ordinal))
            {
                var end = line.IndexOf("*/", 2, StringComparison.Ordinal);
                inComment = end < 0;
                line = end < 0 ? "" : line[(end + 2)..].Trim();
            }

            if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal) || line.StartsWith('#')
                || CSharpPreamble.IsMatch(line))
            {
                continue;
            }

            // Only the first line left after comments, directives and usings decides. A
            // declaration means there are no top-level statements, and anything else is the first
            // statement; later lines are never examined.
            return CSharpDeclaration.IsMatch(line) ? null : i;
        }

        return null;
    }

    /// <summary>Runs <paramref name="scan"/> on every line that is code (not blank, not a comment, not too long).</summary>
    private static void ForEachCodeLine(string[] lines, Action<int, string> scan)
    {
        for (int i = 0; i < lines.Length; i++)
        {
            if (IsCode(lines[i]))
            {
                scan(i, lines[i]);
            }
        }
    }

    private static bool IsCode(string line)
    {
        // Lines over MaxLineLength are skipped whatever they hold, including any API call in them.
        if (line.Length > MaxLineLength)
        {
            return false;
        }

        var trimmed = line.TrimStart();
        // A leading '#' covers both C preprocessor lines and Python comments, and a leading '*' is
        // taken as the middle of a block comment.
        return trimmed.Length > 0
               && !trimmed.StartsWith("//", StringComparison.Ordinal)
               && !trimmed.StartsWith("/*", StringComparison.Ordinal)
               && !trimmed.StartsWith('*')
               && !trimmed.StartsWith('#');
    }

    /// <summary>
    /// Each literal becomes an empty pair of quotes, so log("hasp_login( failed") scans as log("").
    /// Only the match uses this copy; the snippet keeps the original line.
    /// </summary>
    private static string WithoutStrings(string line) => StringLiteral.Replace(line, "\"\"");

    private static CodeLocation Location(string rel, int index, string kind, string line, string? symbol = null)
    {
        var snippet = line.Trim();
        // The index is 0-based but the stored line is 1-based. An empty symbol is stored as null.
        return new CodeLocation(rel, index + 1, kind, snippet.Length > MaxSnippetLength ? snippet[..MaxSnippetLength] : snippet,
            string.IsNullOrEmpty(symbol) ? null : symbol);
    }
}
