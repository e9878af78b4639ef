using System.Globalization;
using System.Text;
using DiffPlex;
using DiffPlex.Chunkers;

namespace RenleVel.Core.Planning;

/// <summary>Unified diffs for the plan preview.</summary>
public static class UnifiedDiff
{
    /// <summary>Unchanged lines shown around each change.</summary>
    private const int Context = 3;

    /// <summary>The diff from <paramref name="oldText"/> to <paramref name="newText"/> (names like <c>a/x</c>, <c>b/x</c>, <c>/dev/null</c>).</summary>
    /// <remarks>Lines are compared with their line endings, so a changed line ending shows as a changed line; the
    /// diff itself separates its lines with <c>\n</c> and marks a last line without one ("\ No newline at end of
    /// file"). Equal texts give an empty string.</remarks>
    public static string Create(string oldText, string newText, string oldName, string newName)
    {
        // A null text counts as empty. A null old text shows every new line as added.
        var result = Differ.Instance.CreateDiffs(oldText ?? "", newText ?? "", ignoreWhiteSpace: false, ignoreCase: false,
            LineEndingsPreservingChunker.Instance);
        var blocks = result.DiffBlocks;
        // Equal texts produce no header either.
        if (blocks.Count == 0)
        {
            return string.Empty;
        }

        var diff = new StringBuilder();
        diff.Append("--- ").Append(oldName).Append('\n');
        diff.Append("+++ ").Append(newName).Append('\n');
        for (int first = 0; first < blocks.Count;)
        {
            // One hunk: the changes whose context touches or overlaps, with the context around them.
            int last = first;
            while (last + 1 < blocks.Count
                   && blocks[last + 1].DeleteStartA - (blocks[last].DeleteStartA + blocks[last].DeleteCountA) <= 2 * Context)
            {
                last++;
            }
            int oldStart = Math.Max(0, blocks[first].DeleteStartA - Context);
            // The new start shifts back by the same leading context. Example: DeleteStartA 10,
            // InsertStartB 12, oldStart 7 give newStart 9.
            int newStart = blocks[first].InsertStartB - (blocks[first].DeleteStartA - oldStart);
            // Trailing context is clipped at the end of the old text.
            int oldEnd = Math.Min(result.PiecesOld.Count, blocks[last].DeleteStartA + blocks[last].DeleteCountA + Context);
            // Lines after the last change are the same in both texts, so the new end grows by the
            // same trailing context.
            int newEnd = blocks[last].InsertStartB + blocks[last].InsertCountB
                         + (oldEnd - (blocks[last].DeleteStartA + blocks[last].DeleteCountA));
            diff.Append("@@ -").Append(Range(oldStart, oldEnd - oldStart))
                .Append(" +").Append(Range(newStart, newEnd - newStart)).Append(" @@\n");

            int at = oldStart;
            for (int i = first; i <= last; i++)
            {
                var block = blocks[i];
                for (; at < block.DeleteStartA; at++)
                {
                    // Unchanged lines are taken from the old text; they are equal in the new.
                    Line(diff, ' ', result.PiecesOld[at]);
                }
                for (int k = 0; k < block.DeleteCountA; k++)
                {
                    Line(diff, '-', result.PiecesOld[block.DeleteStartA + k]);
                }
                for (int k = 0; k < block.InsertCountB; k++)
                {
                    Line(diff, '+', result.PiecesNew[block.InsertStartB + k]);
                }
                // Skips the deleted lines before the next change's leading context.
                at = block.DeleteStartA + block.DeleteCountA;
            }
            for (; at < oldEnd; at++)
            {
                Line(diff, ' ', result.PiecesOld[at]);
            }
            first = last + 1;
        }
        return diff.ToString();
    }

    /// <summary>A hunk's line range as unified diffs write it: 1-based start, the count left out when it is 1,
    /// and an empty range named by the line before it.</summary>
    private static string Range(int start, int count) => count switch
    {
        0 => start.ToString(CultureInfo.InvariantCulture) + ",0",
        1 => (start + 1).ToString(CultureInfo.InvariantCulture),
        _ => (start + 1).ToString(CultureInfo.InvariantCulture) + "," + count.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>One diff line: the mark, the line without its line ending, and the note when it has none.</summary>
    private static void Line(StringBuilder diff, char mark, string line)
    {
        // Example: "x\r\n" becomes "x".
        string text = line.TrimEnd('\r', '\n');
        diff.Append(mark).Append(text).Append('\n');
        // Nothing was trimmed, so this is a last line without a line ending.
        if (text.Length == line.Length)
        {
            diff.Append("\\ No newline at end of file\n");
        }
    }
}
