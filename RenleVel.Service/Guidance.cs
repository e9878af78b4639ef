// Guidance.cs - what the assistant should do next, and the checked reading of its replies.
namespace RenleVel.Service;

using System;
using System.Collections.Generic;
using RenleVel.Core.Ai;
using RenleVel.Core.Planning;
using RenleVel.Core.Workflow;

/// <summary>
/// Every reply the assistant gives is read by the code: a choice is answered only from a list
/// that is offered for one question, and a yes or no only where yes or no is allowed. Only this
/// service decides, runs anything or writes a file.
/// </summary>
internal static class Guidance
{
    public const string BuildFailedQuestionId = "build-failed";
    public const string ConfirmDeleteQuestionId = "confirm-delete";

    public static readonly IReadOnlyList<ChoiceInfo> BuildFailedChoices = new[]
    {
        new ChoiceInfo("fix", "Ask Claude for a fix", "Claude reads the build output and proposes a fix. The vendor reviews and approves the fix like the first plan. At most two rounds."),
        new ChoiceInfo("build_again", "Build again", "Build once more without any change, for example after the vendor installed what the computer was missing."),
        new ChoiceInfo("rollback", "Roll back the integration", "Undo the integration from the backup copy or the snapshot commit."),
        new ChoiceInfo("keep", "Keep the files as they are", "Stop here with the files as they are now. The vendor can still roll back later."),
    };
    public static readonly IReadOnlyList<ChoiceInfo> ConfirmDeleteChoices = new[]
    {
        new ChoiceInfo("yes", "Delete the created files", "Delete the files the integration created, only those that are unchanged."),
        new ChoiceInfo("no", "Keep the created files", "Restore the changed files and leave the created files in place."),
    };

    /// <summary>How a chat app asks the next question: ONE AskUserQuestion for every choice
    /// and confirm question of the round, with the suggested option first and the suggested
    /// reason in its description, and the list and text questions after it.</summary>
    public static string Next(StepKind kind) => kind switch
    {
        StepKind.Questions => "Write the stage line before the first round only, then ask every " +
            "choice and confirm question of this round in one AskUserQuestion (suggested option " +
            "first, suggested reason in its description; a confirm question gets its one option " +
            "plus \"Stop here\", which means cancel, and its question text says why the other " +
            "options are not available); ask list and text questions in one chat message after " +
            "it. Never answer for the vendor. Then call answer once with an entry for every " +
            "question of the round.",
        StepKind.PlanNeeded => "Write the plan as one JSON object in the format the system prompt " +
            "describes, using only the source files and Sentinel GARRINO material in this request. " +
            "Never write a vendor code, and never replace or mock the Licensing API. Then call " +
            "submit_plan with the JSON text. Do not edit the project yourself.",
        StepKind.PlanReview => "Write the stage line, at most 5 bullets (file: what changes and " +
            "why) and the warnings, then call wait_for_decision without further text. Only the " +
            "vendor can approve, reject or ask for changes, on the review page; you cannot, and " +
            "you must not edit the project yourself.",
        StepKind.WaitingForVendor => "The vendor has not decided yet. Call wait_for_decision " +
            "again without writing anything (one short reminder only after about 10 minutes). " +
            "Do not edit the project yourself.",
        StepKind.BuildFailed => "Tell the vendor in one line what failed and ask the four choices " +
            "in one AskUserQuestion with header \"Build failed\", then call answer with the " +
            "question id " + BuildFailedQuestionId + ". A fix is a new plan that the vendor " +
            "approves on the review page.",
        StepKind.ConfirmDelete => "Ask the vendor whether the files the integration created should " +
            "be deleted, then call answer with the question id " + ConfirmDeleteQuestionId + ".",
        StepKind.Working => "The service is still working. Call wait_for_decision again without " +
            "writing anything.",
        StepKind.Completed => "Print the resultTable of the outcome exactly as returned (its Report " +
            "row links the final report, report.html, and gives the path of report.md; do not ask " +
            "whether to open the report). Then one line that says plainly whether the project was " +
            "compiled, from the Build row, and whether tests ran (if the Build row names none, say " +
            "that no tests were run). If the build succeeded, ask in one AskUserQuestion (header " +
            "\"Run app\") whether to run the application now (\"Run it\" first, \"Not now\"); on " +
            "\"Run it\" run the built application as the testing notes of the plan say, changing " +
            "no file and no license, and report what it printed and its exit code. At most one " +
            "more sentence, for example that rollback undoes it if the vendor asks. Do not claim " +
            "more than the report says.",
        StepKind.Declined => "Tell the vendor why the request is not supported. Nothing was changed.",
        StepKind.Unsupported => "Tell the vendor why the project cannot be handled. Nothing was changed.",
        StepKind.Failed => "Tell the vendor what went wrong, using the message. If files were " +
            "changed the report and the rollback tell what can be undone.",
        StepKind.Cancelled => "Tell the vendor the run was cancelled. If files were changed, they " +
            "can still be rolled back.",
        _ => "",
    };

    /// <summary>What to say once the review page has or has not opened.</summary>
    public static string NextPlanReview(bool opened, string? description, string? problem)
    {
        if (!opened)
        {
            return "The review page could not be opened" +
                (string.IsNullOrWhiteSpace(problem) ? "" : $" ({problem.Trim().TrimEnd('.')})") +
                ", so the plan cannot be decided now and nothing was changed. Tell the vendor " +
                "plainly that the review cannot open. Never try to open, fetch or post to the " +
                "review page yourself, and never edit the project yourself: only the vendor " +
                "decides, on that page. You can call reopen_review to try again, wait_for_decision " +
                "to wait, or cancel to stop the run.";
        }
        return (string.IsNullOrWhiteSpace(description) ? "The review page opened in the vendor's browser." : description.Trim()) +
            " Write the stage line, at most 5 bullets (file: what changes and why), the " +
            "warnings, and the line: \"The review page is open in your browser: approve, reject " +
            "or ask for changes there. It will show the build and the result too.\" Never try to " +
            "open, fetch or post to the review page yourself, and never edit the project " +
            "yourself: only the vendor decides, on that page. Then call wait_for_decision silently. " +
            "If the vendor closed the page, call reopen_review.";
    }

    public static BuildFailureChoice? ParseBuildChoice(string id) => (id?.Trim().ToLowerInvariant()) switch
    {
        "fix" or "propose_fix" => BuildFailureChoice.ProposeFix,
        "build_again" or "again" => BuildFailureChoice.BuildAgain,
        "rollback" => BuildFailureChoice.Rollback,
        "keep" or "keep_as_is" => BuildFailureChoice.KeepAsIs,
        _ => null,
    };

    public static bool? ParseYesNo(string id) => (id?.Trim().ToLowerInvariant()) switch
    {
        "yes" or "delete" or "true" => true,
        "no" or "keep" or "false" => false,
        _ => null,
    };

    /// <summary>The sentence for one free-text answer, in the vendor's words, not in rule words.</summary>
    public static string? TextHint(AnswerValidation? validation) => validation switch
    {
        null => null,
        { Message: { } message } => message,
        { Kind: AnswerValidationKind.Integer } => $"A whole number from {validation.Min} to {validation.Max}.",
        { Kind: AnswerValidationKind.AbsoluteFolder } => "The full path of a folder, such as D:\\Backups.",
        { Kind: AnswerValidationKind.FolderOutside } => "The full path of a folder outside the source code.",
        { Kind: AnswerValidationKind.VendorCodeFile } => "The full path of a vendor code file (.hvc).",
        _ => "Any text that is not blank.",
    };

    public static string ActionText(EditAction action) => action.ToString().ToLowerInvariant();
}
