using System.Text;
using RenleVel.Core.Workflow;

namespace RenleVel.Service;

/// <summary>
/// Turns a run's outcome into the two-column "What / Detail" Markdown table the answer tool renders as a native
/// table, followed by a "File / Change" table when files were changed.
/// </summary>
internal static class ResultTableBuilder
{
    /// <summary>Most characters a message, build summary or tests line keeps in a cell; a longer one is shortened
    /// and marked with "...".</summary>
    private const int MaxCellChars = 200;

    /// <summary>Most file rows the table lists; the rest are counted in one closing row.</summary>
    private const int MaxFileRows = 20;

    /// <summary>The file name of the final HTML page, written in the report's folder.</summary>
    public const string ResultPageFileName = "report.html";

    /// <summary>Builds the table from the run's outcome, build, safety step, changed files, report location and undo
    /// state, or returns null for a run that has no outcome.</summary>
    public static string? Build(RunState state, string? message, BuildInfo? build, string safetyDescription,
        IReadOnlyList<ChangedFileInfo> files, string? reportPath, bool rolledBack, bool canRollback,
        OutputScrubber scrub)
    {
        // A state still at the enum's default value means the run has no outcome, so no table is
        // built at all.
        if (state == default)
        {
            return null;
        }
        // A file that was "already present" was not changed, so it is neither counted nor listed.
        var changed = files.Where(static f => !string.Equals(f.Action, "already present",
            StringComparison.OrdinalIgnoreCase)).ToList();
        var rows = new StringBuilder();
        rows.AppendLine("| What | Detail |");
        rows.AppendLine("| :- | :- |");
        // The Result row is given whether any file really changed, so a failed build is only
        // called out when files were written.
        AppendRow(rows, "Result", ResultText(state, message, build, changed.Count > 0, rolledBack, scrub));
        AppendRow(rows, "Build", BuildText(build, scrub));
        AppendRow(rows, "Safety", SafetyText(safetyDescription, scrub));
        AppendRow(rows, "Files changed", changed.Count.ToString());
        AppendRow(rows, "Report", ReportText(reportPath, scrub));
        // A rollback that already happened wins over one that is still possible.
        AppendRow(rows, "Undo", rolledBack ? "Already rolled back"
            : canRollback ? "Ask Claude to roll back" : "Nothing to undo");
        if (changed.Count > 0)
        {
            rows.AppendLine();
            rows.AppendLine("| File | Change |");
            rows.AppendLine("| :- | :- |");
            foreach (var file in changed.Take(MaxFileRows))
            {
                AppendRow(rows, scrub.Scrub(file.Path), ChangeText(file.Action));
            }
            // With 23 changed files, 20 rows are listed and one closing row reads "... and 3
            // more".
            if (changed.Count > MaxFileRows)
            {
                AppendRow(rows, $"... and {changed.Count - MaxFileRows} more", "");
            }
        }
        // TrimEnd drops the newline after the last row, so the table ends on its final row.
        return rows.ToString().TrimEnd();
    }

    /// <summary>The final page's path in the report's folder, or null when there is no report location.</summary>
    public static string? ResultPagePathOf(string? reportPath)
    {
        if (string.IsNullOrWhiteSpace(reportPath))
        { return null; }
        var folder = Path.GetDirectoryName(reportPath);
        // A bare file name has no folder, so it yields no page path instead of a path in the
        // current directory.
        return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, ResultPageFileName);
    }

    /// <summary>The Report row's cell: a "Final report" link to the final page when it exists, followed by the
    /// report's path as a code span; only the code span otherwise.</summary>
    private static string ReportText(string? reportPath, OutputScrubber scrub)
    {
        if (string.IsNullOrWhiteSpace(reportPath))
        { return "None (no file was changed)"; }
        var code = $"`{scrub.Scrub(reportPath)}`";
        var page = ResultPagePathOf(reportPath);
        // The link appears only if the page exists on disk when the table is built; otherwise the
        // cell holds only the code span.
        return page is not null && File.Exists(page) ? $"{Link("Final report", scrub.Scrub(page))} (the result page your browser showed). More detail: {code}" : code;
    }

    /// <summary>A Markdown [text](destination) link to the path's file URI, with the destination wrapped in angle
    /// brackets so a path with a space still ends at the bracket. A path that will not produce a URI degrades to a
    /// code span rather than throwing.</summary>
    private static string Link(string text, string path)
    {
        // GetFullPath resolves a relative path against the current directory before the file URI
        // is made.
        try
        { return $"[{text}](<{new Uri(Path.GetFullPath(path)).AbsoluteUri}>)"; }
        catch (Exception ex) when (ex is UriFormatException or ArgumentException or NotSupportedException
            or PathTooLongException)
        { return $"`{path}`"; }
    }

    /// <summary>The Result row: the outcome, and for any outcome but a completed one, the message that explains
    /// it.</summary>
    private static string ResultText(RunState state, string? message, BuildInfo? build, bool filesChanged,
        bool rolledBack, OutputScrubber scrub)
    {
        if (rolledBack)
        { return "Rolled back"; }
        // A failed build counts only when files were changed, matching the Result row's wording
        // about kept files.
        var buildFailed = build is not null && !build.Succeeded && filesChanged;
        var result = state switch
        {
            RunState.Completed => buildFailed ? "Completed, but the build failed (the files were kept)" : "Completed",
            RunState.Failed => buildFailed ? "Failed: the build failed (the files were kept)" : "Failed",
            RunState.Cancelled => "Cancelled",
            RunState.Declined => "Declined",
            RunState.Unsupported => "Unsupported",
            RunState.Interrupted => "Interrupted",
            _ => state.ToString(),
        };
        // A completed run shows no message; any other outcome adds the scrubbed, shortened message
        // after a period.
        return state != RunState.Completed && !string.IsNullOrWhiteSpace(message)
            ? result + ". " + Shorten(scrub.Scrub(message)) : result;
    }

    private static string BuildText(BuildInfo? build, OutputScrubber scrub)
    {
        if (build is null)
        {
            return "Not run";
        }
        var text = build.Succeeded ? "Succeeded" : "Failed";
        if (!string.IsNullOrWhiteSpace(build.Kind))
        {
            text += $" ({scrub.Scrub(build.Kind)})";
        }
        if (!string.IsNullOrWhiteSpace(build.Summary))
        {
            text += ". " + Shorten(scrub.Scrub(build.Summary));
        }
        if (!string.IsNullOrWhiteSpace(build.TestsDescription))
        {
            text += " Tests: " + Shorten(scrub.Scrub(build.TestsDescription));
        }
        return text;
    }

    private static string SafetyText(string description, OutputScrubber scrub)
    {
        // Scrubbing comes before trimming, and a trailing period is dropped: "Commit abc." becomes
        // "Git commit abc".
        var text = scrub.Scrub(description).Trim().TrimEnd('.');
        if (text.Length == 0)
        {
            return "No safety step was made (nothing was changed)";
        }
        // A description starting with "Commit <subject>" is shown as the Git commit that was made.
        return text.StartsWith("Commit ", StringComparison.Ordinal) ? $"Git commit {text["Commit ".Length..]}" : text;
    }

    private static string ChangeText(string? action)
    {
        var verb = action?.ToLowerInvariant();
        // A null or any other action reads as "changed".
        return verb is "created" or "copied" ? "created" : "changed";
    }

    /// <summary>Collapses whitespace (build summaries are multi-line) and shortens to the cell's limit.</summary>
    private static string Shorten(string text)
    {
        var collapsed = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // A 250-character text keeps its first 197 characters, loses trailing spaces, then gets
        // "...", so it never exceeds 200.
        return collapsed.Length <= MaxCellChars ? collapsed : collapsed[..(MaxCellChars - 3)].TrimEnd() + "...";
    }

    /// <summary>
    /// Both cells pass through Cell, so a pipe or line break in a path or message cannot split the
    /// row.
    /// </summary>
    private static void AppendRow(StringBuilder sb, string first, string second) =>
        sb.Append("| ").Append(Cell(first)).Append(" | ").Append(Cell(second)).AppendLine(" |");

    /// <summary>A cell is one line: whitespace, line feeds included, collapses to single spaces, and a pipe is
    /// escaped so it cannot end the cell.</summary>
    private static string Cell(string text) =>
        string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Replace("|", @"\|");
}
