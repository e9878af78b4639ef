using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenleVel.Core.Planning;

namespace RenleVel.Core.Garrino.Kit;

/// <summary>
/// Points a Visual C++ project at the imported folder: the include folder for the compiler,
/// the library file for the linker, and the wrapper's own source files.
///
/// The values are <b>literal</b>, never <c>$(RenleVelDir)</c>: MSBuild property names
/// cannot contain a dot, so a name derived from the plugin id (<c>RenleVel.Cyberpunk2077</c>)
/// would be rejected by <c>XDocument.Parse</c> and the project refused.
///
/// All the work happens in <see cref="TryEdit"/>, which only <i>plans</i>: the result is a set
/// of search/replace blocks.
/// </summary>
internal static class VcxprojEditor
{
    public sealed record Request(
        string Platform,
        string LibraryFile,
        IReadOnlyList<string> PlatformsInProject,
        IReadOnlyList<string> WrapperSources);

    private const string IncludeDirectory = "$(ProjectDir)garrino";
    private const string LibraryDirectory = "$(ProjectDir)garrino";

    public static bool TryEdit(string text, Request request, out IReadOnlyList<SearchReplace> blocks, out string? error)
    {
        blocks = Array.Empty<SearchReplace>();
        try
        {
            XDocument.Parse(text);
        }
        catch (System.Xml.XmlException ex)
        {
            error = $"The project file is not valid XML ({ex.Message}).";
            return false;
        }

        var patcher = new TextPatcher(text);
        var nl = patcher.NewLine;
        var unit = patcher.IndentUnit();

        // Only groups whose condition applies to THIS platform are edited. A group whose
        // condition names the platform always counts; any other applicable group counts only
        // for a single-platform project, when it is global or already carries include/link
        // settings.
        var groups = ParseGroups(text);
        var onlyMatching = request.PlatformsInProject.Count <= 1;
        var applied = new List<Group>();
        foreach (var group in groups)
        {
            if (!Applies(group.Condition, request.Platform))
            {
                continue;
            }
            var carriesSettings = group.Body.Contains("<AdditionalIncludeDirectories", StringComparison.Ordinal)
                || group.Body.Contains("<AdditionalDependencies", StringComparison.Ordinal)
                || group.Body.Contains("<AdditionalLibraryDirectories", StringComparison.Ordinal);
            var isGlobalGroup = group.Condition is null;
            var isPlatformGroup = group.Condition is not null
                && group.Condition.Contains("$(Platform)", StringComparison.OrdinalIgnoreCase);

            if (isPlatformGroup || (onlyMatching && (isGlobalGroup || carriesSettings)))
            {
                applied.Add(group);
            }
        }

        // New content goes before the Microsoft.Cpp.targets import, or before the closing
        // Project tag when there is no such import.
        var targets = TargetsImport.Match(text);
        int insertAt;
        if (targets.Success)
        {
            // Through LineStart, not by subtracting the indent: a mixed-indent project would
            // put the import's own leading whitespace between the body and the tag.
            insertAt = patcher.LineStart(targets.Index);
        }
        else
        {
            var close = text.LastIndexOf("</Project>", StringComparison.Ordinal);
            if (close < 0)
            {
                error = "The project file has no Microsoft.Cpp.targets import and no closing Project tag.";
                return false;
            }
            insertAt = patcher.LineStart(close);
        }

        // The wrapper's own sources have to be built and linked too; those the project already
        // includes are left alone.
        var wrapperSources = request.WrapperSources
            .Where(source => !text.Contains("Include=\"" + source.Replace('/', '\\') + "\"", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // 1) Edit the groups that already exist for this platform.
        foreach (var group in applied)
        {
            EditGroup(patcher, group, request, nl, unit);
        }

        // 2) Nothing matched: add a group of its own for this platform.
        var additions = new StringBuilder();
        if (applied.Count == 0)
        {
            additions.Append(NewGroup(request, nl, unit));
        }

        // The ClCompile items go in an <ItemGroup>, never inside an <ItemDefinitionGroup>:
        // MSBuild treats unknown children of a definition group as item definitions.
        if (wrapperSources.Count > 0)
        {
            additions.Append(unit).Append("<ItemGroup>").Append(nl);
            foreach (var source in wrapperSources)
            {
                additions.Append(unit).Append(unit).Append("<ClCompile Include=\"")
                    .Append(source.Replace('/', '\\')).Append("\">").Append(nl);
                additions.Append(unit).Append(unit).Append(unit)
                    .Append("<PrecompiledHeader>NotUsing</PrecompiledHeader>").Append(nl);
                additions.Append(unit).Append(unit).Append(unit)
                    .Append("<SDLCheck>false</SDLCheck>").Append(nl);
                // The architecture define follows the platform.
                var architecture = request.Platform.Equals("Win32", StringComparison.OrdinalIgnoreCase)
                    ? "WIN32"
                    : "WIN64";
                additions.Append(unit).Append(unit).Append(unit)
                    .Append("<PreprocessorDefinitions>").Append(architecture).Append(";%(PreprocessorDefinitions)</PreprocessorDefinitions>").Append(nl);
                additions.Append(unit).Append(unit).Append("</ClCompile>").Append(nl);
            }
            additions.Append(unit).Append("</ItemGroup>").Append(nl);
        }

        if (additions.Length > 0)
        {
            patcher.Insert(insertAt, additions.ToString());
        }

        if (!patcher.HasChanges)
        {
            error = null; // already pointing at the kit
            return true;
        }
        return patcher.TryBuild(out blocks, out error);
    }

    /// <summary>
    /// An item definition group as written. <paramref name="Body"/> is the inner text when the
    /// group is not self-closing.
    /// </summary>
    private sealed record Group(
        int OpenStart, int OpenEnd, int CloseStart, int CloseEnd,
        bool SelfClosing, string? Condition, string Attributes, string Body);

    // One pattern, reused for every parse.
    private static readonly Regex GroupOpen = new(
        "<ItemDefinitionGroup\\b(?<attrs>(?:\"[^\"]*\"|'[^']*'|[^>\"'])*?)(?<self>/)?>",
        RegexOptions.CultureInvariant);

    private static readonly Regex ConditionAttribute = new(
        "Condition\\s*=\\s*(?:\"(?<v>[^\"]*)\"|'(?<v>[^']*)')",
        RegexOptions.CultureInvariant);

    private static List<Group> ParseGroups(string text)
    {
        var groups = new List<Group>();
        foreach (Match match in GroupOpen.Matches(text))
        {
            var attrs = match.Groups["attrs"].Value;
            var condition = ConditionAttribute.Match(attrs) is { Success: true } a ? a.Groups["v"].Value : null;
            if (match.Groups["self"].Success)
            {
                var end = match.Index + match.Length;
                groups.Add(new Group(match.Index, end, end, end, true, condition, attrs, ""));
                continue;
            }
            var openEnd = match.Index + match.Length;
            var closeStart = text.IndexOf("</ItemDefinitionGroup>", openEnd, StringComparison.Ordinal);
            if (closeStart < 0)
            {
                continue; // malformed; the group is skipped
            }
            groups.Add(new Group(
                match.Index, openEnd, closeStart, closeStart + "</ItemDefinitionGroup>".Length,
                false, condition, attrs, text[openEnd..closeStart]));
        }
        return groups;
    }

    /// <summary>
    /// Whether a group applies to <paramref name="platform"/>. A group with no condition, or
    /// one conditioned on configuration alone, applies to every platform.
    /// </summary>
    private static bool Applies(string? condition, string platform)
    {
        if (condition is null)
        {
            return true;
        }
        if (!condition.Contains("$(Platform)", StringComparison.OrdinalIgnoreCase))
        {
            return true; // conditioned on configuration alone
        }
        var compact = Regex.Replace(condition, "\\s+", "");
        return compact.Contains($"=='{platform}'", StringComparison.OrdinalIgnoreCase)
            || compact.Contains($"|{platform}'", StringComparison.OrdinalIgnoreCase);
    }

    private static string NewGroup(Request request, string nl, string unit)
    {
        var text = new StringBuilder();
        text.Append(unit).Append("<ItemDefinitionGroup Condition=\"'$(Platform)'=='").Append(request.Platform).Append("'\">").Append(nl);
        text.Append(ClCompileBlock(unit, unit, nl));
        text.Append(LinkBlock(request, unit, unit, nl));
        text.Append(unit).Append("</ItemDefinitionGroup>").Append(nl);
        return text.ToString();
    }

    private static string ClCompileBlock(string indent, string unit, string nl)
    {
        return $"{indent}{unit}<ClCompile>{nl}"
            + $"{indent}{unit}{unit}<AdditionalIncludeDirectories>{IncludeDirectory};%(AdditionalIncludeDirectories)</AdditionalIncludeDirectories>{nl}"
            + $"{indent}{unit}</ClCompile>{nl}";
    }

    private static string LinkBlock(Request request, string indent, string unit, string nl)
    {
        return $"{indent}{unit}<Link>{nl}"
            + $"{indent}{unit}{unit}<AdditionalDependencies>{request.LibraryFile};%(AdditionalDependencies)</AdditionalDependencies>{nl}"
            + $"{indent}{unit}{unit}<AdditionalLibraryDirectories>{LibraryDirectory};%(AdditionalLibraryDirectories)</AdditionalLibraryDirectories>{nl}"
            + $"{indent}{unit}</Link>{nl}";
    }

    /// <summary>
    /// Adds the settings to the group's own <c>ClCompile</c> and <c>Link</c> children,
    /// adding the children when the group does not have them yet.
    /// </summary>
    private static void EditGroup(TextPatcher patcher, Group group, Request request, string nl, string unit)
    {
        var text = patcher.Text;
        var indent = patcher.IsFirstOnLine(group.OpenStart) ? patcher.IndentOfLine(group.OpenStart) : "";

        // A self-closing group has no body; it has to become a pair of tags.
        if (group.SelfClosing)
        {
            var open = text[group.OpenStart..group.OpenEnd].Replace("/>", ">").TrimEnd();
            if (open.EndsWith(" >", StringComparison.Ordinal))
            {
                open = open[..^2] + ">";
            }
            patcher.Replace(group.OpenStart, group.OpenEnd,
                open + nl + ClCompileBlock(indent, unit, nl) + LinkBlock(request, indent, unit, nl)
                + indent + "</ItemDefinitionGroup>");
            return;
        }

        var additions = new StringBuilder();
        var compile = FindChild(text, "ClCompile", group.OpenEnd, group.CloseStart);
        if (compile is null)
        {
            additions.Append(ClCompileBlock(indent, unit, nl));
        }
        else
        {
            var childIndent = indent + unit + unit;
            if (compile.SelfClosing)
            {
                patcher.Replace(compile.Start, compile.OpenEnd,
                    "<ClCompile>" + nl + childIndent
                    + Property("AdditionalIncludeDirectories", $"{IncludeDirectory};%(AdditionalIncludeDirectories)") + nl
                    + indent + unit + "</ClCompile>");
            }
            else
            {
                UpdateOrInsert(patcher, compile, "AdditionalIncludeDirectories", IncludeDirectory, null, childIndent, nl);
            }
        }

        var link = FindChild(text, "Link", group.OpenEnd, group.CloseStart);
        if (link is null)
        {
            additions.Append(LinkBlock(request, indent, unit, nl));
        }
        else
        {
            var childIndent = indent + unit + unit;
            if (link.SelfClosing)
            {
                patcher.Replace(link.Start, link.OpenEnd,
                    "<Link>" + nl + childIndent
                    + Property("AdditionalDependencies", $"{request.LibraryFile};%(AdditionalDependencies)") + nl
                    + childIndent + Property("AdditionalLibraryDirectories", $"{LibraryDirectory};%(AdditionalLibraryDirectories)") + nl
                    + indent + unit + "</Link>");
            }
            else
            {
                UpdateOrInsert(patcher, link, "AdditionalDependencies", request.LibraryFile, request.LibraryFile, childIndent, nl);
                UpdateOrInsert(patcher, link, "AdditionalLibraryDirectories", LibraryDirectory, null, childIndent, nl);
            }
        }

        if (additions.Length > 0)
        {
            if (patcher.IsFirstOnLine(group.CloseStart))
            {
                // The close tag has its own line: put the children there, on lines of their own.
                patcher.Insert(patcher.LineStart(group.CloseStart), additions.ToString());
            }
            else
            {
                patcher.Insert(group.CloseStart, nl + additions.ToString().TrimEnd('\r', '\n') + nl + indent);
            }
        }
    }

    private static string Property(string name, string value) => $"<{name}>{value}</{name}>";

    private sealed record Child(int Start, int OpenEnd, int CloseStart, bool SelfClosing);

    /// <summary>
    /// Finds the first child element by name between two offsets. <c>null</c> when absent or
    /// malformed.
    /// </summary>
    private static Child? FindChild(string text, string name, int from, int to)
    {
        // The <c>&gt;</c> ends a tag, so an attribute value cannot contain one — except the
        // self-closing <c>/&gt;</c>, which is captured by the optional group.
        var tag = new Regex(
            "<" + name + "\\b(?:\"[^\"]*\"|'[^']*'|[^>\"'])*?(?<self>/)?>",
            RegexOptions.CultureInvariant);
        var match = tag.Match(text, from, to - from);
        if (!match.Success)
        {
            return null;
        }
        if (match.Groups["self"].Success)
        {
            return new Child(match.Index, match.Index + match.Length, match.Index + match.Length, true);
        }
        var close = text.IndexOf($"</{name}>", match.Index + match.Length, to - (match.Index + match.Length), StringComparison.Ordinal);
        return close < 0 ? null : new Child(match.Index, match.Index + match.Length, close, false);
    }

    /// <summary>
    /// Updates the <c>%(Name)</c> list of a child element, or adds the element with the entry as
    /// the only value when the child has no such setting.
    ///
    /// <paramref name="exactEntry"/>, when given, means "present" is that exact token; otherwise
    /// any token that names the kit folder counts as present.
    /// </summary>
    private static void UpdateOrInsert(
        TextPatcher patcher, Child parent, string name, string entry, string? exactEntry, string indent, string nl)
    {
        var text = patcher.Text;
        var value = new Regex($"<{name}(?:\\s[^>]*)?>(?<v>[^<]*)</{name}>", RegexOptions.CultureInvariant);
        var match = value.Match(text, parent.OpenEnd, parent.CloseStart - parent.OpenEnd);
        if (!match.Success)
        {
            patcher.Insert(parent.OpenEnd, nl + indent + Property(name, entry + ";%(" + name + ")"));
            return;
        }

        var present = match.Groups["v"];
        var tokens = present.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var already = exactEntry is not null
            ? tokens.Any(t => t.Equals(exactEntry, StringComparison.OrdinalIgnoreCase))
            : tokens.Any(t => IsGarrinoFolder(t));
        if (already)
        {
            return;
        }
        var existing = present.Value.Trim();
        var replacement = existing.Length == 0 ? entry + ";%(" + name + ")" : entry + ";" + existing;
        patcher.Replace(present.Index, present.Index + present.Length, replacement);
    }

    /// <summary>
    /// Whether a token already names the kit folder, in any of its usual spellings.
    /// </summary>
    private static bool IsGarrinoFolder(string token)
    {
        var t = token.Trim().Replace('/', '\\').TrimEnd('\\');
        return t.Equals(IncludeDirectory, StringComparison.OrdinalIgnoreCase)
            || t.Equals("garrino", StringComparison.OrdinalIgnoreCase)
            || t.Equals(@".\ldk", StringComparison.OrdinalIgnoreCase)
            || t.Equals(@"$(ProjectDir)\ldk", StringComparison.OrdinalIgnoreCase);
    }

    private static readonly Regex TargetsImport = new(
        @"<Import\s+Project\s*=\s*[""']\$\(VCTargetsPath\)\\Microsoft\.Cpp\.targets[""']\s*/>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
