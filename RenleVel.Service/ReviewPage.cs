/*
 * Builds each HTML page of the local browser UI as a finished string. That covers the plan review
 * page with its diffs and decision forms, two fixed pages shown after a reject or a change
 * request, the live status page and a plain message page. Every page starts with Head, which
 * writes the doctype, an optional refresh tag and the shared stylesheet, and ends with Tail, which
 * closes the markup and returns the text. Render posts the approve, reject and changes forms to
 * /review/{run}/{plan}, each with the token in a hidden field named t. Status uses Classify to
 * pick its banner. It then shows either self-refreshing progress or, once an outcome exists, a
 * still result card with a file table.
 */
using System.Net;
using System.Text;

namespace RenleVel.Service;

// The local browser UI. Plain HTML and CSS only (no JavaScript, images
// or external assets), light and dark mode via prefers-color-scheme.
// File contents are shown as diff text, never executed. This is the only place
// HTML is built, and every variable part goes through HtmlEncode.
internal static class ReviewPage
{
    /// <summary>
    /// Title goes into the h1 without encoding in Render, so it must stay free of markup
    /// characters.
    /// </summary>
    public const string Title = "Review the Sentinel GARRINO integration plan";

    // Same visual language as the installer pages: light by default, dark via
    // prefers-color-scheme, colours that keep their meaning in both schemes.
    private const string Style =
        ":root{color-scheme:light dark;--bg:#fff;--fg:#1b1f23;--muted:#586069;--line:#d0d7de;--card:#f6f8fa;--add:#e6ffec;--del:#ffebe9;--hunk:#ddf4ff;--accent:#0969da;--ok:#1a7f37;--bad:#cf222e}\r\n@media (prefers-color-scheme:dark){:root{--bg:#0d1117;--fg:#e6edf3;--muted:#8b949e;--line:#30363d;--card:#161b22;--add:#12261e;--del:#2d1618;--hunk:#102a43;--accent:#58a6ff;--ok:#3fb950;--bad:#f85149}}\r\nbody{margin:0;padding:24px 16px;background:var(--bg);color:var(--fg);font:15px/1.5 system-ui,-apple-system,\"Segoe UI\",sans-serif}\r\nmain{max-width:960px;margin:0 auto}\r\nh1{font-size:1.5rem;margin:0 0 .5rem}h2{font-size:1.15rem;margin:1.5rem 0 .5rem}\r\ndl{display:grid;grid-template-columns:max-content 1fr;gap:.25rem 1rem;margin:0}dt{color:var(--muted)}dd{margin:0;overflow-wrap:anywhere}\r\n.card{background:var(--card);border:1px solid var(--line);border-radius:8px;padding:12px 16px;margin:12px 0}\r\n.warn{border-color:#bf8700}.warn li{margin:.25rem 0}\r\n.tag{display:inline-block;border:1px solid var(--line);border-radius:999px;padding:0 .6rem;font-size:.8rem;margin-left:.4rem;color:var(--muted)}\r\npre{margin:.5rem 0 0;padding:8px 0;overflow:auto;border:1px solid var(--line);border-radius:6px;font:13px/1.45 ui-monospace,Consolas,monospace}\r\npre span{display:block;min-height:1.45em;padding:0 12px;white-space:pre}\r\n.add{background:var(--add)}.del{background:var(--del)}.hunk{background:var(--hunk);color:var(--muted)}\r\nsummary{cursor:pointer;font-weight:600}\r\nform{margin:0}textarea{width:100%;box-sizing:border-box;min-height:6rem;background:var(--bg);color:var(--fg);border:1px solid var(--line);border-radius:6px;padding:8px;font:inherit}\r\nbutton{font:inherit;padding:.5rem 1.2rem;border-radius:6px;border:1px solid var(--line);background:var(--card);color:var(--fg);cursor:pointer}\r\nbutton.approve{background:var(--ok);border-color:var(--ok);color:#fff}button.reject{border-color:var(--bad);color:var(--bad)}\r\n.actions{display:flex;gap:12px;flex-wrap:wrap;align-items:flex-start}\r\n.muted{color:var(--muted)}\r\n:root{--amber:#9a6700;--grey:#6e7781}\r\n@media (prefers-color-scheme:dark){:root{--amber:#d29922;--grey:#8b949e}}\r\n.banner{background:var(--card);border:1px solid var(--line);border-left-width:8px;border-radius:8px;padding:12px 16px;margin:12px 0}\r\n.banner strong{display:block;font-size:1.2rem}\r\n.b-ok{border-left-color:var(--ok)}.b-warn{border-left-color:var(--amber)}.b-bad{border-left-color:var(--bad)}.b-grey{border-left-color:var(--grey)}.b-work{border-left-color:var(--accent)}\r\ntable{border-collapse:collapse;width:100%}th,td{text-align:left;padding:4px 8px;border-bottom:1px solid var(--line);overflow-wrap:anywhere}";

    /// <summary>
    /// StatusRefreshSeconds drives both the refresh meta tag and the sentence that tells the user
    /// the interval, so changing it keeps the two in step.
    /// </summary>
    private const string StatusTitle = "Sentinel GARRINO integration: status";
    private const int StatusRefreshSeconds = 3;
    /// <summary>
    /// MaxStatusFiles caps the rows of the status file table; any files past it are summed up in a
    /// single closing row.
    /// </summary>
    private const int MaxStatusFiles = 50;

    /// <summary>
    /// A null value becomes an empty string before encoding, so an absent model field renders as
    /// nothing instead of throwing; every variable text written into markup passes through here.
    /// </summary>
    private static string E(string? text) => WebUtility.HtmlEncode(text ?? "");

    /// <summary>
    /// Returns an open builder that callers append to and hand to Tail. A null refreshSeconds
    /// leaves out the refresh tag; a value of 3 gives content="3", and the browser reloads the page
    /// every three seconds.
    /// </summary>
    private static StringBuilder Head(string title, int? refreshSeconds = null)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html>\n<html lang=\"en\"><head><meta charset=\"utf-8\">")
          .Append(refreshSeconds is null ? "" : "<meta http-equiv=\"refresh\" content=\"" + refreshSeconds + "\">")
          .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">")
          .Append("<meta name=\"color-scheme\" content=\"light dark\">")
          .Append("<title>").Append(E(title)).Append("</title><style>").Append(Style).Append("</style></head><body><main>\n");
        return sb;
    }

    /// <summary>
    /// Closes main, body and html and turns the builder into the response text, so it belongs at
    /// the end of every page that Head started.
    /// </summary>
    private static string Tail(StringBuilder sb) => sb.Append("</main></body></html>\n").ToString();

    /// <summary>
    /// Sections come in a fixed order: heading, the card of folder, request and revision, summary,
    /// optional warnings, safety step and verification, the file cards, project changes and the
    /// decision forms.
    /// </summary>
    public static string Render(ReviewPageModel m)
    {
        var sb = Head(Title);

        sb.Append("<h1>").Append(Title).Append("</h1>\n");
        sb.Append("<p class=\"muted\">Only you can decide here. Claude cannot approve this plan. Nothing in your project has been changed yet.</p>\n");
        sb.Append("<div class=\"card\"><dl>")
          .Append("<dt>Project folder</dt><dd>").Append(E(m.Folder)).Append("</dd>")
          .Append("<dt>Your request</dt><dd>").Append(E(m.Request)).Append("</dd>")
          .Append("<dt>Plan</dt><dd>revision ").Append(m.Revision).Append(m.Kind == "build_fix" ? ", a fix for a failed build" : "").Append("</dd>")
          .Append("</dl></div>\n");

        sb.Append("<h2>Summary</h2><p>").Append(E(m.Summary)).Append("</p>\n");

        // The warnings card is written only when the list has entries, so an empty list leaves no
        // empty box.
        if (m.Warnings.Count > 0)
        {
            sb.Append("<div class=\"card warn\"><strong>Warnings</strong><ul>");
            foreach (string warning in m.Warnings)
                sb.Append("<li>").Append(E(warning)).Append("</li>");
            sb.Append("</ul></div>\n");
        }

        // SafetyStep and Verification are read through Length, so they must be non-null; an empty
        // string hides the section.
        if (m.SafetyStep.Length > 0)
            sb.Append("<h2>Before anything is changed</h2><p>").Append(E(m.SafetyStep)).Append("</p>\n");

        if (m.Verification.Length > 0)
            sb.Append("<p class=\"muted\">").Append(E(m.Verification)).Append("</p>\n");

        sb.Append("<h2>Files (").Append(m.Files.Count).Append(")</h2>\n");
        foreach (ReviewFile f in m.Files)
        {
            // Only the exact Origin "ai" gets the assistant tag, and any other value is labelled
            // as kit output. Path and change text are encoded.
            var title = "<strong>" + E(f.Path) + "</strong><span class=\"tag\">" + E(f.Change) +
                        "</span><span class=\"tag\">" + (f.Origin == "ai" ? "written by Claude" : "integration kit") + "</span>";
            // Diff text only, every line its own HTML-encoded span.
            var body = new StringBuilder();
            if (f.Purpose.Length > 0)
                body.Append("<div class=\"muted\">").Append(E(f.Purpose)).Append("</div>");
            // DiffLines already encodes every line, so the diff must not pass through E a second
            // time, or entities would show up literally.
            body.Append("<pre>").Append(DiffLines(f.Diff)).Append("</pre>");

            // The same title and body go either into an open card or inside the summary of a
            // collapsed details element.
            if (f.Origin == "ai")
                // The AI's own plan is expanded by default.
                sb.Append("<div class=\"card\">").Append(title).Append(body).Append("</div>\n");
            else
                // Kit files stay collapsed: they are generated, not chosen, and the
                // exact kit contents also appear in the chat transcript.
                sb.Append("<details class=\"card\"><summary>").Append(title).Append("</summary>").Append(body).Append("</details>\n");
        }

        // The project changes list is left out when it is empty, just like the warnings.
        if (m.ProjectChanges.Count > 0)
        {
            sb.Append("<h2>Project changes</h2><ul>");
            foreach (string change in m.ProjectChanges)
                sb.Append("<li>").Append(E(change)).Append("</li>");
            sb.Append("</ul>\n");
        }

        // RunId and PlanId are percent-escaped, so a slash or question mark in them cannot split
        // the path; a run id "a b" becomes "a%20b". The whole target is HTML-encoded again
        // wherever it lands in an attribute.
        string target = "/review/" + Uri.EscapeDataString(m.RunId) + "/" + Uri.EscapeDataString(m.PlanId);
        sb.Append("<h2>Your decision</h2>\n<div class=\"actions\">\n");
        // Each button sits in its own form, so the hidden action field that is posted tells which
        // one was pressed; both carry the same token.
        Form(sb, target, m.Token, "approve", "<button class=\"approve\" type=\"submit\">Approve</button>");
        Form(sb, target, m.Token, "reject", "<button class=\"reject\" type=\"submit\">Reject</button>");
        sb.Append("</div>\n");

        // The changes form is written inline rather than through Form because it also posts a text
        // field; maxlength only limits what the browser lets the user type.
        sb.Append("<div class=\"card\"><form method=\"post\" action=\"").Append(E(target)).Append("\">")
          .Append("<input type=\"hidden\" name=\"t\" value=\"").Append(E(m.Token)).Append("\">")
          .Append("<input type=\"hidden\" name=\"action\" value=\"changes\">")
          .Append("<label for=\"text\"><strong>Ask for changes</strong></label>")
          .Append("<textarea id=\"text\" name=\"text\" maxlength=\"4000\" placeholder=\"Describe what Claude should change in the plan.\"></textarea>")
          .Append("<p><button type=\"submit\">Ask for changes</button></p></form></div>\n");

        return Tail(sb);
    }

    /// <summary>
    /// Writes one POST form with hidden t and action fields. Action and token are HTML-encoded,
    /// while value and the button markup are written exactly as given.
    /// </summary>
    private static void Form(StringBuilder sb, string action, string token, string value, string button)
    {
        sb.Append("<form method=\"post\" action=\"").Append(E(action)).Append("\">")
          .Append("<input type=\"hidden\" name=\"t\" value=\"").Append(E(token)).Append("\">")
          .Append("<input type=\"hidden\" name=\"action\" value=\"").Append(value).Append("\">")
          .Append(button).Append("</form>\n");
    }

    /// <summary>
    /// Turns unified diff text into one span per line, with a class chosen from the line prefix.
    /// </summary>
    private static string DiffLines(string diff)
    {
        var sb = new StringBuilder();
        // CRLF is folded to LF first, so no carriage return is left on a line. A diff ending in a
        // newline yields a final empty span: "a\r\nb\n" gives "a", "b" and "" as three spans.
        foreach (string raw in diff.Replace("\r\n", "\n").Split('\n'))
        {
            // The checks run in order. "@@" and the "+++"/"---" file headers get the hunk style
            // before single "+" or "-" are tested, otherwise the headers would be coloured as
            // added or removed lines; context lines get no class.
            string css = raw.StartsWith("@@", StringComparison.Ordinal) ? "hunk" :
                         raw.StartsWith("+++", StringComparison.Ordinal) || raw.StartsWith("---", StringComparison.Ordinal) ? "hunk" :
                         raw.StartsWith('+') ? "add" : raw.StartsWith('-') ? "del" : "";
            // White-space: pre on the <pre> keeps the indentation; an empty line still needs height.
            sb.Append(css.Length == 0 ? "<span>" : "<span class=\"" + css + "\">").Append(E(raw)).Append("</span>");
        }
        return sb.ToString();
    }

    // --- the live status page ------------------------------------

    private static void Banner(StringBuilder sb, string css, string label, string text) =>
        sb.Append("<div class=\"banner ").Append(css).Append("\"><strong>").Append(E(label)).Append("</strong><span>").Append(E(text)).Append("</span></div>\n");

    /// <summary>
    /// The dead-end page the approval browser lands on right after Reject or
    /// After Changes requested. The live status page cannot be shown then: the
    /// form POST blocks until its worker finishes, and a finished run is gone
    /// from the registry. What the user made is recorded in the transcript,
    /// so this page says so and stops there.
    /// </summary>
    public static string StatusRejected()
    {
        // The rejected page has no refresh tag, so the browser stays on it.
        StringBuilder sb = Head(StatusTitle);
        sb.Append("<h1>").Append(E(StatusTitle)).Append("</h1>\n");
        Banner(sb, "b-grey", "Plan rejected", "You rejected the plan. Nothing was changed in your project.");
        sb.Append("<p>Claude will continue in the chat.</p>\n")
          .Append("<p class=\"muted\">You can close this page and return to Claude Code.</p>\n");
        return Tail(sb);
    }

    /// <summary>
    /// Dead-end page after "Ask for changes": a new plan is reviewed on a new
    /// page, this one has run its course. Same reasoning as StatusRejected.
    /// </summary>
    public static string StatusChangesRequested(string text)
    {
        // The page has no refresh tag, like the rejected page.
        StringBuilder sb = Head(StatusTitle);
        sb.Append("<h1>").Append(E(StatusTitle)).Append("</h1>\n");
        Banner(sb, "b-warn", "Changes requested", "You asked for changes. Nothing was changed in your project.");
        sb.Append("<p>Claude will write a new plan, and a new review page will open in your browser for it. Use that page to decide.</p>\n");
        // The user's text is echoed only when it has a non-blank character, and it is always
        // encoded.
        if (!string.IsNullOrWhiteSpace(text))
            sb.Append("<div class=\"card\"><strong>Your request</strong><p>").Append(E(text)).Append("</p></div>\n");
        sb.Append("<p class=\"muted\">You can close this page and return to Claude Code.</p>\n");
        return Tail(sb);
    }

    /// <summary>
    /// The live status page. Progress stays here; decisions
    /// stay on the review page and in the chat with Claude.
    ///
    /// A running page refreshes itself; once the run is over, or when
    /// <paramref name="saved"/> is set, the page is still. A saved copy is the
    /// final report of a finished run and says so.
    /// </summary>
    public static string Status(StatusPageModel m, bool approved, bool saved = false)
    {
        // Status pairs with Classify: the banner comes from there, and the same label and text
        // reappear in the Outcome row of the result card.
        OutcomeInfo? outcome = m.Outcome;
        (string css, string label, string text) = Classify(m, approved);
        // The page refreshes only while there is no outcome and it is not a saved copy. A running
        // live page gets 3 seconds, while a saved report stays still even if its outcome were
        // missing.
        var sb = Head(StatusTitle, outcome is not null || saved ? null : StatusRefreshSeconds);
        sb.Append("<h1>").Append(E(StatusTitle)).Append("</h1>\n");
        sb.Append(saved
            ? "<p class=\"muted\">The final report of this run: a saved copy of the result page your browser showed. report.md in the same folder has the same result with more detail.</p>\n"
            : "<p class=\"muted\">This page only shows the progress. Decisions are made on the review page, and in the chat with Claude.</p>\n");
        Banner(sb, css, label, text);
        if (approved)
            sb.Append("<p>You approved the plan.</p>\n");

        if (m.Folder.Length > 0)
            sb.Append("<div class=\"card\"><dl><dt>Project folder</dt><dd>").Append(E(m.Folder)).Append("</dd></dl></div>\n");

        // While a run is going on, this branch returns early, so the summary, result card and file
        // table only appear once an outcome exists.
        if (outcome is null)
        {
            // Still running: the only remaining user decision is the one Build
            // Check opened, made in the chat.
            if (m.Pending == StepKind.BuildFailed)
            {
                sb.Append("<div class=\"card warn\"><strong>You choose in the chat what happens next</strong><ul>");
                // When the pending step is a failed build, the choices come from
                // Guidance.BuildFailedChoices, and only their labels are listed.
                foreach (ChoiceInfo c in Guidance.BuildFailedChoices)
                    sb.Append("<li>").Append(E(c.Label)).Append("</li>");
                sb.Append("</ul></div>\n");
            }
            sb.Append("<p class=\"muted\">This page refreshes by itself every ").Append(StatusRefreshSeconds).Append(" seconds.</p>\n");
            return Tail(sb);
        }

        // Entries whose action is "already present" are dropped, ignoring case. Both the count in
        // the card and the table use this filtered list, so such files neither count nor appear.
        var files = outcome.ChangedFiles.Where(f =>
            !string.Equals(f.Action, "already present", StringComparison.OrdinalIgnoreCase)).ToList();

        if (!string.IsNullOrWhiteSpace(outcome.Summary))
            sb.Append("<h2>Summary</h2><p>").Append(E(outcome.Summary)).Append("</p>\n");

        // BuildText and SafetyText return plain text that is encoded here; the file count is a
        // number and goes in as it is.
        sb.Append("<h2>Result</h2>\n<div class=\"card\"><dl>")
          .Append("<dt>Outcome</dt><dd>").Append(E(label)).Append(": ").Append(E(text)).Append("</dd>")
          .Append("<dt>Build</dt><dd>").Append(E(BuildText(outcome.Build))).Append("</dd>")
          .Append("<dt>Safety</dt><dd>").Append(E(SafetyText(outcome.SafetyDescription))).Append("</dd>")
          .Append("<dt>Files changed</dt><dd>").Append(files.Count).Append("</dd>")
          .Append("<dt>Report</dt><dd>").Append(E(string.IsNullOrWhiteSpace(outcome.ReportPath) ? "None (no file was changed)" : outcome.ReportPath)).Append("</dd>")
          .Append("<dt>Undo</dt><dd>").Append(E(outcome.RolledBack ? "Already rolled back" : outcome.CanRollback ? "Ask Claude to roll back" : "Nothing to undo")).Append("</dd>")
          .Append("</dl></div>\n");

        // "Build Check" failed but the files were kept (Choose: Keep As Is):
        // say that plainly on the page, with what happens next.
        if (BuildFailedAndKept(outcome))
        {
            // This warning uses the same test as the banner in Classify, so a failed but kept
            // build shows both the amber banner and this explanation.
            sb.Append("<div class=\"card warn\"><strong>The build failed</strong>")
              .Append("<p>The files were kept as they are. You choose in the chat what happens next; asking Claude to roll back undoes the integration.</p></div>\n");
        }

        // With 63 files the table holds 50 rows and then a row reading "... and 13 more".
        if (files.Count > 0)
        {
            sb.Append("<h2>Files</h2>\n<table><thead><tr><th>File</th><th>Change</th></tr></thead><tbody>");
            foreach (ChangedFileInfo f in files.Take(MaxStatusFiles))
                sb.Append("<tr><td>").Append(E(f.Path)).Append("</td><td>").Append(ChangeText(f.Action)).Append("</td></tr>");
            if (files.Count > MaxStatusFiles)
                sb.Append("<tr><td>... and ").Append(files.Count - MaxStatusFiles).Append(" more</td><td></td></tr>");
            sb.Append("</tbody></table>\n");
        }

        sb.Append(saved
            ? "<p class=\"muted\">The run is over.</p>\n"
            : "<p class=\"muted\">The run is over. You can close this page and return to Claude Code.</p>\n");
        return Tail(sb);
    }

    /// <summary>True when Build Check failed although files were changed - the "kept as is" case.</summary>
    private static bool BuildFailedAndKept(OutcomeInfo outcome) =>
        outcome is { RolledBack: false, Build: { Succeeded: false } } &&
        outcome.ChangedFiles.Any(f => !string.Equals(f.Action, "already present", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An outcome always wins over the pending step. Within an outcome, RolledBack wins over State,
    /// and a completed or failed run with a failed build and real file changes becomes the amber
    /// "files kept" case. An unknown state falls to "Finished".
    /// </summary>
    private static (string Css, string Label, string Text) Classify(StatusPageModel m, bool approved)
    {
        OutcomeInfo? outcome = m.Outcome;
        if (outcome is not null)
        {
            string message = string.IsNullOrWhiteSpace(outcome.Message) ? "The run is over." : outcome.Message;
            if (outcome.RolledBack)
                return ("b-grey", "Rolled back", message);
            return outcome.State switch
            {
                "completed" when BuildFailedAndKept(outcome) => ("b-warn", "Build failed, files kept", message),
                "completed" => ("b-ok", "Success", message),
                "failed" => BuildFailedAndKept(outcome)
                    ? ("b-warn", "Build failed, files kept", message)
                    : ("b-bad", "Failed", message),
                "cancelled" => ("b-grey", "Cancelled", message),
                "declined" => ("b-grey", "Declined", message),
                "unsupported" => ("b-grey", "Not supported", message),
                _ => ("b-grey", "Finished", message),
            };
        }

        // Pending steps are checked before the progress chain, so a waiting question is shown even
        // after approval.
        if (m.Pending == StepKind.BuildFailed)
            return ("b-warn", "Waiting for you", "The build failed. Choose in the chat what happens next.");
        if (m.Pending == StepKind.PlanReview)
            return ("b-warn", "Waiting for you", "A new plan waits for your decision on the review page that opened for it. This page cannot decide.");
        if (m.Pending == StepKind.Questions || m.Pending == StepKind.ConfirmDelete)
            return ("b-warn", "Waiting for you", "Claude asks you a question in the chat.");
        if (m.Pending == StepKind.PlanNeeded)
            return ("b-work", "Working", "Claude is writing the next plan.");

        // Progress is read in order. If approved, with SafetyDone true and FilesWritten false, the
        // text says the approved files are being written; before approval only the general working
        // text appears.
        string text = !approved ? "The service is working." :
            !m.SafetyDone ? "Making the backup copy or the snapshot commit of your project, before anything is changed." :
            !m.FilesWritten ? "Writing the approved files into your project." :
            "Building the project and running its checks.";
        return ("b-work", "Working", text);
    }

    /// <summary>
    /// A null build means none ran. Succeeded true, empty Kind and Summary " 2 warnings " give
    /// "Succeeded. 2 warnings". The tests text follows after a single space, with no extra full
    /// stop.
    /// </summary>
    private static string BuildText(BuildInfo? build)
    {
        if (build is null)
            return "Not run";
        string text = (build.Succeeded ? "Succeeded" : "Failed") +
                      (string.IsNullOrWhiteSpace(build.Kind) ? "" : " (" + build.Kind + ")");
        if (!string.IsNullOrWhiteSpace(build.Summary))
            text += ". " + build.Summary.Trim();
        if (!string.IsNullOrWhiteSpace(build.TestsDescription))
            text += " Tests: " + build.TestsDescription.Trim();
        return text;
    }

    /// <summary>Safety line for the result card: "Commit ..." becomes "Git commit ...".</summary>
    private static string SafetyText(string? description)
    {
        // The text is trimmed and its trailing full stops removed, so "Commit abc." becomes "Git
        // commit abc". The prefix test is ordinal and case-sensitive, so "commit abc" stays
        // unchanged.
        string text = (description ?? "").Trim().TrimEnd('.');
        if (text.Length == 0)
            return "No safety step was made (nothing was changed)";
        return text.StartsWith("Commit ", StringComparison.Ordinal)
            ? "Git commit " + text["Commit ".Length..]
            : text;
    }

    /// <summary>
    /// The action is lower-cased before matching, so "Created" counts as created. A null action
    /// reaches the default arm and reads "changed".
    /// </summary>
    private static string ChangeText(string? action) => action?.ToLowerInvariant() switch
    {
        "created" or "copied" => "created",
        _ => "changed",
    };

    /// <summary>
    /// A generic page with no refresh: the heading is encoded both as the browser title and in the
    /// h1, and the body text as one paragraph.
    /// </summary>
    public static string Message(string heading, string text)
    {
        var sb = Head(heading);
        sb.Append("<h1>").Append(E(heading)).Append("</h1><p>").Append(E(text)).Append("</p>\n");
        return Tail(sb);
    }
}
