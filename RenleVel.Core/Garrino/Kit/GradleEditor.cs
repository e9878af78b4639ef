using RenleVel.Core.Planning;

namespace RenleVel.Core.Garrino.Kit;

/// <summary>Adds <c>implementation files(...)</c> for the jar and, when asked, an extra source folder to a Gradle build file.</summary>
/// <remarks>
/// The lines go into the file's top-level <c>dependencies</c> and <c>sourceSets</c> blocks (never into
/// <c>buildscript</c>, <c>allprojects</c> or <c>subprojects</c>); a block the file lacks is added at its end.
/// Groovy and Kotlin DSL are written in their own syntax.
/// </remarks>
internal static class GradleEditor
{
    public static bool TryEdit(string text, bool kotlinDsl, string jarPath, out IReadOnlyList<SearchReplace> blocks,
        out string? error, string? extraSourceFolder = null)
    {
        blocks = [];
        var topLevel = TopLevelBlocks(text);
        if (topLevel is null)
        {
            error = "The braces of the build file do not match, so it cannot be changed.";
            return false;
        }

        var patcher = new TextPatcher(text);
        var nl = patcher.NewLine;
        var u = patcher.IndentUnit();
        var appended = new List<string>();

        // Any occurrence of the path, even in a comment, counts as already present. This keeps
        // repeated edits from adding the line twice.
        if (!text.Contains(jarPath, StringComparison.Ordinal))
        {
            var line = kotlinDsl ? $"implementation(files(\"{jarPath}\"))" : $"implementation files('{jarPath}')";
            Add(patcher, topLevel, "dependencies", [line], appended, nl, u);
        }

        if (extraSourceFolder is not null && !text.Contains(extraSourceFolder, StringComparison.Ordinal))
        {
            var srcDir = kotlinDsl ? $"srcDir(\"{extraSourceFolder}\")" : $"srcDir '{extraSourceFolder}'";
            Add(patcher, topLevel, "sourceSets", ["main {", u + "java {", u + u + srcDir, u + "}", "}"], appended, nl, u);
        }

        if (appended.Count > 0)
        {
            // New blocks must start on their own line.
            var ending = text.Length == 0 || text.EndsWith('\n') ? "" : nl;
            patcher.Insert(text.Length, ending + string.Concat(appended.Select(l => l + nl)));
        }

        return patcher.TryBuild(out blocks, out error);
    }

    /// <summary>Puts <paramref name="lines"/> at the end of the top-level block, or a new block of them at the end of the file.</summary>
    private static void Add(TextPatcher patcher, List<(string Name, int Start, int Open, int Close)> topLevel, string name,
        IReadOnlyList<string> lines, List<string> appended, string nl, string u)
    {
        var block = topLevel.FirstOrDefault(b => b.Name == name);
        // FirstOrDefault yields a default tuple with a null Name when no block has this name.
        if (block.Name is null)
        {
            appended.Add("");
            appended.Add(name + " {");
            appended.AddRange(lines.Select(l => u + l));
            appended.Add("}");
            return;
        }

        var indent = patcher.IndentOfLine(block.Start);
        patcher.InsertLinesBefore(block.Close, block.Open + 1, string.Concat(lines.Select(l => indent + u + l + nl)), indent);
    }

    /// <summary>
    /// The blocks at the top level of the script (<c>name {</c> ... <c>}</c>), with the start of the name and the
    /// positions of both braces; strings and comments are stepped over. Null when the braces do not match.
    /// </summary>
    private static List<(string Name, int Start, int Open, int Close)>? TopLevelBlocks(string text)
    {
        var blocks = new List<(string Name, int Start, int Open, int Close)>();
        var depth = 0;
        (string Name, int Start, int Open) pending = default;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '/' && i + 1 < text.Length && text[i + 1] is '/' or '*')
            {
                var end = text[i + 1] == '/' ? text.IndexOf('\n', i) : text.IndexOf("*/", i + 2, StringComparison.Ordinal) + 1;
                i = end <= 0 ? text.Length : end;
            }
            else if (c is '"' or '\'')
            {
                // Triple quotes are tested before single ones, so a """ or ''' string is not read
                // as an empty string followed by a new quote.
                var quote = text.AsSpan(i).StartsWith(new string(c, 3)) ? new string(c, 3) : c.ToString();
                var j = i + quote.Length;
                while (j < text.Length && !text.AsSpan(j).StartsWith(quote))
                {
                    // A backslash skips the next character, so an escaped quote does not end the
                    // string.
                    j += text[j] == '\\' ? 2 : 1;
                }

                // The -1 makes the loop's i++ land just past the closing quote. An unterminated
                // string runs to the end of the text.
                i = Math.Min(j + quote.Length, text.Length) - 1;
            }
            else if (c == '{')
            {
                if (depth == 0)
                {
                    // The name is the identifier right before the brace (on the same or an earlier line).
                    var k = i - 1;
                    while (k >= 0 && char.IsWhiteSpace(text[k]))
                    {
                        k--;
                    }

                    var nameEnd = k + 1;
                    while (k >= 0 && (char.IsLetterOrDigit(text[k]) || text[k] == '_'))
                    {
                        k--;
                    }

                    pending = (text[(k + 1)..nameEnd], k + 1, i);
                }

                depth++;
            }
            else if (c == '}')
            {
                if (--depth < 0)
                {
                    return null;
                }

                // A brace with no identifier before it (e.g. after ")") still counts for depth but
                // is not recorded as a block.
                if (depth == 0 && pending.Name is { Length: > 0 })
                {
                    blocks.Add((pending.Name, pending.Start, pending.Open, i));
                }
            }
        }

        return depth == 0 ? blocks : null;
    }
}
