using System.ComponentModel;
using System.Text.Json;
using RenleVel.Service;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace RenleVel.Mcp;

/// <summary>
/// MCP tools: a thin mapping of <see cref="IntegrationService"/> with JSON results and per-tool
/// descriptions. No transport logic: the method bodies only forward and serialize.
/// </summary>
public sealed class GarrinoTools
{
    private readonly IntegrationService _service;
    private readonly ToolLimits _limits;
    private readonly ILogger? _log;
    private string? _installerNotice;

    public GarrinoTools(IntegrationService service, ToolLimits? limits = null, ILogger? log = null,
        string? installerNotice = null)
    {
        _service = service;
        _limits = limits ?? new ToolLimits();
        _log = log;
        _installerNotice = string.IsNullOrWhiteSpace(installerNotice) ? null : installerNotice;
    }

    /// <summary>Grafts the one-time installer notice into the first tool result, once per process.</summary>
    private string WithNotice(string json)
    {
        if (Volatile.Read(ref _installerNotice) == null) return json; // the common case: nothing to do
        string trimmed = json.TrimEnd();
        if (trimmed.Length < 2 || trimmed[0] != '{' || trimmed[^1] != '}') return json;
        string? notice = Interlocked.Exchange(ref _installerNotice, null);
        if (notice == null) return json; // another tool call took it
        string field = "\"installerNotice\":" + JsonSerializer.Serialize("Tell the user: " + notice);
        string body = trimmed[1..^1];
        return "{" + body + (body.Trim().Length == 0 ? "" : ",") + field + "}";
    }

    [McpServerTool(Name = "start", Title = "Start an GARRINO integration", ReadOnly = false,
        Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Starts the integration of the Sentinel GARRINO Licensing API into the vendor's source " +
        "code and returns the first round of questions for the vendor (up to four). Each question has a " +
        "header (at most 12 characters), a form (\"choice\": 2 to 4 enabled options for a form; " +
        "\"confirm\": one enabled option, ask it in the form with a \"Stop here\" option that cancels; " +
        "\"list\": more options, ask as a numbered list; \"text\": typed text only) and options with a " +
        "shortLabel (at most 5 words; the full label stays in label). Never offer an option that is not " +
        "enabled. Pass the vendor's request in their words and the full path of the project folder. One " +
        "run per folder. Rules for the whole run: the GARRINO service writes every project file; never write " +
        "or edit project files yourself while a run is open. Only the vendor approves a plan, on the " +
        "review page the service opens in their browser; never open, fetch or post to that page. Never " +
        "read, print or search the vendor code or anything under garrino/vendor-code. Follow the nextAction " +
        "of every result.")]
    public Task<string> Start(
        [Description("What the vendor wants, in their words, for example: check for a valid license " +
            "when the application starts.")] string request,
        [Description("The full path of the folder with the vendor's source code.")] string folder,
        [Description("How to protect the source before any change: \"backup\" (a copy) or \"commit\" " +
            "(a git commit). Leave out to let the vendor choose.")] string? safety = null,
        CancellationToken cancellationToken = default)
        => Guard("start", "", async ct =>
        {
            try
            {
                return await _service.Start(request, folder, safety, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Setting up the project took past the time limit; the run exists already.
                return Working(_service.FindOpenRun(folder)?.RunId ?? "");
            }
        }, cancellationToken);

    [McpServerTool(Name = "answer", Title = "Answer the questions of the vendor", ReadOnly = false,
        Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Passes on the vendor's answers to the questions of the last result (or the vendor's " +
        "choice after a failed build or about created files). Ask the vendor in plain words and pass on " +
        "their own choices; do not choose for the vendor. Every listed question needs an entry. Returns " +
        "the next round of questions (with header, form and shortLabel as in start), or the request for " +
        "the plan.")]
    public Task<string> GarrinoAnswer(
        [Description("The run id from start.")] string run_id,
        [Description("One entry per question: { id, value?, text?, use_default? }.")] AnswerItem[] answers,
        CancellationToken cancellationToken = default)
        => Guard("answer", run_id, ct => _service.Answer(run_id,
            (answers ?? Array.Empty<AnswerItem>()).Where(a => a != null)
                .Select(a => new AnswerInput(a.Id, a.Value, a.Text, a.UseDefault)).ToList(), ct),
            cancellationToken);

    [McpServerTool(Name = "submit_plan", Title = "Submit the plan of changes", ReadOnly = false,
        Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Submits the plan you wrote when a result says a plan is needed: one JSON object in " +
        "the format of the system prompt in that result, using only the source and Sentinel GARRINO " +
        "material given. The service checks it, shows it to the vendor on a review page that it opens " +
        "in the vendor's browser, and writes nothing before the vendor approves. Never write a vendor " +
        "code and never mock or bypass the Licensing API. Do not edit the project files yourself; do " +
        "not try to approve. If the plan is rejected as invalid, fix it and submit again.")]
    public Task<string> GarrinoSubmitPlan(
        [Description("The run id.")] string run_id,
        [Description("The plan, as the JSON text.")] string plan,
        CancellationToken cancellationToken = default)
        => Guard("submit_plan", run_id, ct => _service.SubmitPlan(run_id, plan, ct), cancellationToken);

    [McpServerTool(Name = "wait_for_decision", Title = "Wait for the vendor's decision", ReadOnly = false,
        Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Waits for the vendor to decide about the plan on the review page (approve, reject, " +
        "or ask for changes), or for the service to finish its work, for at most 4 minutes. After an " +
        "approval the service protects the source, applies the plan, builds and reports; the result " +
        "tells the outcome, with outcome.resultTable, a markdown table to print as it is. When the time " +
        "runs out it returns \"waiting_for_vendor\" or \"working\": remind the vendor that the plan " +
        "waits, then call this again. You cannot approve. Never open, fetch or post to the review page, " +
        "and do not edit project files.")]
    public Task<string> GarrinoWaitForDecision(
        [Description("The run id.")] string run_id,
        CancellationToken cancellationToken = default)
        => Guard("wait_for_decision", run_id, ct =>
            _service.WaitForDecision(run_id, _limits.MaxCall * 0.95, ct), cancellationToken);

    [McpServerTool(Name = "reopen_review", Title = "Open the review page again", ReadOnly = false,
        Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Opens the review page again in the vendor's browser, for a vendor who closed the " +
        "tab or says the page does not work. The old link stops working. The result says whether the " +
        "page opened; it never contains the link, and you must not look for it.")]
    public Task<string> GarrinoReopenReview(
        [Description("The run id.")] string run_id,
        CancellationToken cancellationToken = default)
        => Guard("reopen_review", run_id, _ =>
            Task.FromResult(_service.ReopenReview(run_id)), cancellationToken);

    [McpServerTool(Name = "open_report", Title = "Open the final report", ReadOnly = true,
        Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Opens the final report of a finished run (the saved result page, report.html) in " +
        "the vendor's default browser. Call it when the vendor asks to see the report. The result says " +
        "whether it opened. Changes nothing.")]
    public Task<string> GarrinoOpenReport(
        [Description("The run id.")] string run_id,
        CancellationToken cancellationToken = default)
        => Guard("open_report", run_id, _ =>
            Task.FromResult(_service.OpenReport(run_id)), cancellationToken);

    [McpServerTool(Name = "cancel", Title = "Cancel the run", ReadOnly = false, Destructive = false,
        Idempotent = true, OpenWorld = false)]
    [Description("Cancels a run that is open. Nothing that was not yet written changes; files that were " +
        "written can still be undone with rollback. Call it only when the vendor asks to stop, or to " +
        "leave a run that cannot go on.")]
    public Task<string> GarrinoCancel(
        [Description("The run id.")] string run_id,
        CancellationToken cancellationToken = default)
        => Guard("cancel", run_id, ct => _service.Cancel(run_id, ct), cancellationToken);

    [McpServerTool(Name = "status", Title = "Status of the runs", ReadOnly = true, Destructive = false,
        Idempotent = true, OpenWorld = false)]
    [Description("Shows the step of one run, or of all runs (open ones first), read from the record on " +
        "disk. Use it to find a run after a restart, and when a call returned \"working\" because the " +
        "service needs more time. For one run that is over (run_id given) the status has resultTable, a " +
        "markdown table to print as it is. Read-only.")]
    public Task<string> GarrinoStatus(
        [Description("The run id. Leave out to list all runs.")] string? run_id = null,
        CancellationToken cancellationToken = default)
        => Guard("status", run_id ?? "", _ =>
            Task.FromResult(_service.Status(run_id)), cancellationToken);

    [McpServerTool(Name = "report", Title = "Report of a run", ReadOnly = true, Destructive = false,
        Idempotent = true, OpenWorld = false)]
    [Description("Returns the summary and the path of the report of a finished run: what changed, the " +
        "build result, how the source was protected. Tell the vendor the result from this, and print " +
        "resultTable (a markdown table) as it is; do not claim more than it says. Read-only.")]
    public Task<string> GarrinoReport(
        [Description("The run id.")] string run_id,
        CancellationToken cancellationToken = default)
        => Guard("report", run_id, _ =>
            Task.FromResult(_service.Report(run_id)), cancellationToken);

    [McpServerTool(Name = "rollback", Title = "Undo the integration", ReadOnly = false, Destructive = true,
        Idempotent = true, OpenWorld = false)]
    [Description("Undoes the integration of a run from its backup copy or snapshot commit: changed " +
        "files are restored (only those the vendor did not edit afterwards). Call it only when the " +
        "vendor asks for it. Files the integration created are deleted only when delete_created is " +
        "true, so ask the vendor first. Works after a restart of the service. A run that still works " +
        "must be cancelled first.")]
    public Task<string> GarrinoRollback(
        [Description("The run id.")] string run_id,
        [Description("True to delete the files the integration created (only unchanged ones); false to " +
            "leave them in place.")] bool delete_created,
        CancellationToken cancellationToken = default)
        => Guard("rollback", run_id, ct =>
            _service.Rollback(run_id, delete_created, ct), cancellationToken);

    // One tool call never outlives the tool time limit: long operations (build, plan review,
    // rollback) turn into a "working" result to poll with status.
    private async Task<string> Guard<T>(string tool, string runId, Func<CancellationToken, Task<T>> call,
        CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(_limits.MaxCall);
        try
        {
            return WithNotice(ServiceJson.Serialize(await call(limit.Token).ConfigureAwait(false)));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // the client cancelled the tool call: let the host answer it
        }
        catch (OperationCanceledException)
        {
            return WithNotice(ServiceJson.Serialize(Working(runId)));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogError(ex, "The tool {Tool} failed.", tool);
            return WithNotice(ServiceJson.Serialize(new StepResult
            {
                RunId = runId,
                Step = StepKind.Failed,
                NextAction = "Tell the vendor that the GARRINO service had an internal problem. " +
                    "Call status to see whether the run is still open; do not edit project files.",
                Error = "The GARRINO service had an internal problem with " + tool + ". Details are in its log."
            }));
        }
    }

    private static StepResult Working(string runId) => new()
    {
        RunId = runId,
        Step = StepKind.Working,
        NextAction = string.IsNullOrEmpty(runId)
            ? "The service is still working on the start. Call status to find the run and its step. " +
              "Do not start a second run, and do not edit project files."
            : "The service is still working on this step. Call status with the run id to see where the " +
              "run is, and again after a short wait. Do not start a second run, and do not edit project files."
    };
}
