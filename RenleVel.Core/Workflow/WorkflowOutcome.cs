using System.Text;
using RenleVel.Core.Planning;
using RenleVel.Core.Safety;

namespace RenleVel.Core.Workflow;

/// <summary>
/// Everything the support need read from a finished, failed, or stopped request:
/// the report, the state, the safety step, the apply result, and where the
/// session log was written.
/// </summary>
/// <param name="FinalState">The state the request ended in.</param>
/// <param name="Report">The assistant implementation report.</param>
/// <param name="SafetyRecord">The per-request safety record.</param>
/// <param name="ApplyResult">The apply result, when requested.</param>
/// <param name="SessionLogPath">Where the session log was written.</param>
public sealed record WorkflowOutcome(
    WorkflowState FinalState,
    IntegrationReport Report,
    SafetyRecord SafetyRecord,
    ApplyResult? ApplyResult,
    string SessionLogPath)
{
    /// <summary>A message about the outcome.</summary>
    public string Message { get; init; } = "";

    /// <summary>The record of the commit, when one was made.</summary>
    public SafetyRecord? CommitRecord { get; init; }

    /// <summary>The files that held secret source text.</summary>
    public IReadOnlyList<string> SecretFiles { get; init; } = Array.Empty<string>();

    /// <summary>The session the request ran in.</summary>
    internal SessionContext? Session { get; init; }
}

/// <summary>
/// One line of the rollback table.
/// </summary>
/// <param name="Path">The repository-relative path.</param>
/// <param name="Action">How it is rolled back.</param>
/// <param name="ContainsSecret">True when it held secret source text.</param>
/// <param name="Note">What it is and how the step rolls it back.</param>
public sealed record RollbackFileState(
    string Path,
    RollbackFileAction Action,
    bool ContainsSecret,
    string Note);

/// <summary>
/// The assistant implementation report: what the support was asked to do, what
/// came out, what the assistant did to get it, which Sentinel GARRINO samples and
/// documents it followed, and how to check and undo the result.
/// </summary>
public sealed record IntegrationReport
{
    /// <summary>The request, as it was given.</summary>
    public string Request { get; init; } = "";

    /// <summary>The state the request ended in.</summary>
    public WorkflowState Outcome { get; init; }

    /// <summary>Scheme, protection key, diagnostics.</summary>
    public string Summary { get; init; } = "";

    /// <summary>What changed.</summary>
    public IReadOnlyList<ReportedFile> ChangedFiles { get; init; } = Array.Empty<ReportedFile>();

    /// <summary>Which Sentinel GARRINO sample or document each step followed.</summary>
    public IReadOnlyList<string> Citations { get; init; } = Array.Empty<string>();

    /// <summary>What the safety step contains.</summary>
    public string SafetyDescription { get; init; } = "";

    /// <summary>Which backends ran, with which model.</summary>
    public IReadOnlyList<BackendUsage> Backends { get; init; } = Array.Empty<BackendUsage>();

    /// <summary>The build check result.</summary>
    public BuildReport Build { get; init; } = new BuildReport("not run", false, "The project was not built.", null, null);

    /// <summary>The steps with a protection key.</summary>
    public string HowToTestWithKey { get; init; } = "";

    /// <summary>The steps without one.</summary>
    public string HowToTestWithoutKey { get; init; } = "";

    /// <summary>The commands to restore the project.</summary>
    public string HowToUndo { get; init; } = "";

    /// <summary>Where the session log was written.</summary>
    public string SessionLogPath { get; init; } = "";

    /// <summary>Anything that stopped the sample being a known-working one.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>What the project's current code was built with.</summary>
    public string VendorCodeInUse { get; init; } = "";

    /// <summary>What is already there and should be left alone.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>The build, DLL, OS, and audit settings.</summary>
    public IReadOnlyList<string> SessionChoices { get; init; } = Array.Empty<string>();

    /// <summary>One sentence a purchaser can read.</summary>
    public string EffectSentence { get; init; } = "";

    /// <summary>Renders the report as Markdown.</summary>
    public string ToMarkdown()
    {
        // Sections are always written in this fixed order; optional sections are left out when
        // empty, while the rest always appear and fall back to a placeholder sentence.
        var sb = new StringBuilder();

        sb.AppendLine("# GARRINO Integration Assistant: report");
        sb.AppendLine();
        sb.AppendLine("## Request");
        sb.AppendLine();
        sb.AppendLine(Quote(Request));
        sb.AppendLine();

        sb.AppendLine("## Result");
        sb.AppendLine();
        // The enum value is written by its name.
        sb.AppendLine($"State: {Outcome}");
        sb.AppendLine();
        // Free-text sections are trimmed so trailing newlines in the text don't stack extra blank
        // lines before the next heading.
        sb.AppendLine(Summary.Trim());
        sb.AppendLine();

        // Optional sections are skipped when empty, so a report with no choices, warnings or notes
        // has no empty headings.
        if (EffectSentence.Length > 0)
        {
            sb.AppendLine("## Your choices");
            sb.AppendLine();
            sb.AppendLine(EffectSentence);
            sb.AppendLine();
        }

        if (Warnings.Count > 0)
        {
            sb.AppendLine("## Warnings");
            sb.AppendLine();
            foreach (var warning in Warnings)
            {
                sb.AppendLine($"- {warning}");
            }

            sb.AppendLine();
        }

        if (VendorCodeInUse.Length > 0)
        {
            sb.AppendLine("## Vendor code in use");
            sb.AppendLine();
            sb.AppendLine(VendorCodeInUse);
            sb.AppendLine();
        }

        if (Notes.Count > 0)
        {
            sb.AppendLine("## Earlier integration and existing code");
            sb.AppendLine();
            foreach (var note in Notes)
            {
                sb.AppendLine($"- {note}");
            }

            sb.AppendLine();
        }

        if (SessionChoices.Count > 0)
        {
            sb.AppendLine("## Sessions");
            sb.AppendLine();
            foreach (var choice in SessionChoices)
            {
                sb.AppendLine($"- {choice}");
            }

            sb.AppendLine();
        }

        sb.AppendLine("## Changed files");
        sb.AppendLine();
        // With no rows the table header is not written, since a header alone would read as a
        // changed-file table with nothing in it.
        if (ChangedFiles.Count == 0)
        {
            sb.AppendLine("No file is changed.");
        }
        else
        {
            sb.AppendLine("| File | Action | Made by | Purpose |");
            sb.AppendLine("| --- | --- | --- | --- |");
            foreach (var file in ChangedFiles)
            {
                sb.AppendLine($"| {Cell(file.Path)} | {Cell(file.Action)} | {Cell(file.Origin)} | {Cell(file.Purpose)} |");
            }
        }

        // This blank line also ends the table; without it, a Markdown renderer would take the next
        // heading into the last row.
        sb.AppendLine();
        sb.AppendLine("## Sentinel GARRINO samples and documents followed");
        sb.AppendLine();
        if (Citations.Count == 0)
        {
            sb.AppendLine("None.");
        }
        else
        {
            foreach (var citation in Citations)
            {
                sb.AppendLine($"- {citation}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("## Safety step");
        sb.AppendLine();
        sb.AppendLine(SafetyDescription.Trim());

        sb.AppendLine();
        sb.AppendLine("## AI backends used");
        sb.AppendLine();
        if (Backends.Count == 0)
        {
            sb.AppendLine("No AI backend was used.");
        }
        else
        {
            foreach (var backend in Backends)
            {
                sb.AppendLine($"- {backend.DisplayName} ({backend.BackendId}), model {backend.Model}: {backend.Requests} request(s)");
            }
        }

        sb.AppendLine();
        sb.AppendLine("## Build check");
        sb.AppendLine();
        // The default Build is "not run" with Succeeded false, so a report whose project was never
        // built reads "Did not succeed."
        sb.AppendLine($"Kind: {Build.Kind}. {(Build.Succeeded ? "Succeeded." : "Did not succeed.")}");
        sb.AppendLine();
        sb.AppendLine(Build.Summary.Trim());
        // A null, empty or whitespace-only command is left out entirely rather than shown as an
        // empty code span.
        if (!string.IsNullOrWhiteSpace(Build.LastCommand))
        {
            sb.AppendLine();
            sb.AppendLine("Last command: `" + Build.LastCommand.Trim() + "`");
        }

        // Tests are optional; when null, no test line or skipped list is written.
        if (Build.Tests is not null)
        {
            sb.AppendLine();
            sb.AppendLine($"Tests: {Build.Tests.Outcome}. {Build.Tests.Description}");
            foreach (var skipped in Build.Tests.SkippedTests)
            {
                sb.AppendLine($"- skipped: {skipped}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("## How to test with a protection key");
        sb.AppendLine();
        sb.AppendLine(HowToTestWithKey.Trim());

        sb.AppendLine();
        sb.AppendLine("## How to test without a protection key");
        sb.AppendLine();
        sb.AppendLine(HowToTestWithoutKey.Trim());

        sb.AppendLine();
        sb.AppendLine("## How to undo");
        sb.AppendLine();
        sb.AppendLine(HowToUndo.Trim());

        sb.AppendLine();
        sb.AppendLine("## Session log");
        sb.AppendLine();
        // The path is written as given, untrimmed, so it can be copied exactly.
        sb.AppendLine(SessionLogPath);

        return sb.ToString();
    }

    /// <summary>
    /// Pipes are escaped as "\|" and each CR or LF becomes a space, so "a|b\r\nc" renders as "a\|b
    /// c" with two spaces.
    /// </summary>
    private static string Cell(string text)
    {
        // Markdown table cells must not contain a pipe or a line break.
        return text.Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>
    /// Each line of the request is prefixed with "&gt; " so a multi-line request stays inside one
    /// block quote. CRLF is folded to LF first, so "a\r\nb" becomes "&gt; a" and "&gt; b" with no
    /// stray carriage return. An empty request still yields the single line "&gt; ".
    /// </summary>
    private static string Quote(string text)
    {
        return string.Join(System.Environment.NewLine,
            text.Replace("\r\n", "\n").Split('\n').Select(line => "> " + line));
    }
}
