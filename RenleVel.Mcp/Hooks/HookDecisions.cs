using RenleVel.Service;

namespace RenleVel.Mcp.Hooks;

/// <summary>
/// What one hook decides.
/// </summary>
internal enum HookVerdict
{
    Allow,
    Deny,
    Block,
}

/// <summary>
/// The policy the hooks enforce: three handlers that deny edits, reads and shell commands
/// that reach the vendor code, an open run's project files or the review page, and one that
/// keeps the turn from ending while a run is open. Each reason names the call to make instead.
/// </summary>
internal static class HookDecisions
{
    public const string PreEdit = "pre-edit";
    public const string PreRead = "pre-read";
    public const string PreShell = "pre-shell";
    public const string Stop = "stop";

    public static HookDecision Decide(string name, HookInput input, string? runsRoot) => name switch
    {
        PreEdit => DecidePreEdit(input, runsRoot),
        PreRead => DecidePreRead(input),
        PreShell => DecidePreShell(input),
        Stop => DecideStop(input, runsRoot),
        _ => HookDecision.Allow,
    };

    private static HookDecision DecidePreEdit(HookInput input, string? runsRoot)
    {
        string? path = HookPaths.Resolve(
            input.ToolString("file_path", "notebook_path", "path"),
            input.Cwd);
        if (path is null)
        {
            return HookDecision.Allow;
        }

        if (HookPaths.IsVendorCodePath(path))
        {
            return HookDecision.Deny("Writing to the vendor code is not allowed. " + VendorCodeRule);
        }

        OpenRunInfo? open = IntegrationService.FindOpenRun(runsRoot, path);
        return open is null ? HookDecision.Allow : HookDecision.Deny(
            $"An GARRINO integration run ({open.RunId}) is open for the project {open.Folder}. During a run only " +
            $"the GARRINO service writes project files, so do not edit them yourself. " +
            $"Put the change into the plan and send it with submit_plan when status or the " +
            $"last result says a plan is needed; the vendor approves it on the review page. " +
            $"To stop the run, call cancel.");
    }

    private static HookDecision DecidePreRead(HookInput input)
    {
        List<string?> candidates =
        [
            input.ToolString("file_path", "notebook_path"),
            input.ToolString("path"),
            input.ToolString("glob"),
        ];
        if (string.Equals(input.ToolName, "Glob", StringComparison.OrdinalIgnoreCase))
        {
            candidates.Add(input.ToolString("pattern"));
        }

        candidates.Add(HookPaths.Resolve(
            input.ToolString("file_path", "notebook_path", "path"),
            input.Cwd));

        return candidates.Any(HookPaths.TargetsVendorCode)
            ? HookDecision.Deny("Reading the vendor code is not allowed. " + VendorCodeRule)
            : HookDecision.Allow;
    }

    private static HookDecision DecidePreShell(HookInput input)
    {
        string? command = input.ToolString("command");
        if (string.IsNullOrWhiteSpace(command))
        {
            return HookDecision.Allow;
        }

        if (command.Contains("vendor-code", StringComparison.OrdinalIgnoreCase)
            || command.Contains(".hvc", StringComparison.OrdinalIgnoreCase))
        {
            return HookDecision.Deny(
                "This command names the vendor code (vendor-code or a .hvc file). " + VendorCodeRule);
        }

        string[] loopbackHosts = ["127.0.0.1", "localhost", "[::1]"];
        bool toLoopback = loopbackHosts.Any(
            host => command.Contains(host, StringComparison.OrdinalIgnoreCase));
        bool reviewPage = command.Contains("/open/", StringComparison.OrdinalIgnoreCase)
            || command.Contains("/review/", StringComparison.OrdinalIgnoreCase);
        return toLoopback && reviewPage
            ? HookDecision.Deny(
                "This command reaches the local review page of the GARRINO service. Only the vendor decides on " +
                "that page, in their own browser. Never open, fetch or post to it yourself; " +
                "call wait_for_decision and wait for the vendor.")
            : HookDecision.Allow;
    }

    private static HookDecision DecideStop(HookInput input, string? runsRoot)
    {
        if (input.StopHookActive || string.IsNullOrWhiteSpace(input.Cwd))
        {
            return HookDecision.Allow;
        }

        OpenRunInfo? open = IntegrationService.FindOpenRun(runsRoot, input.Cwd);
        return open is null ? HookDecision.Allow : HookDecision.Block(
            $"An GARRINO integration run ({open.RunId}) is still open for this project (step {open.Step}). " +
            $"Call status with this run id to see what is pending. " +
            $"Then either go on: wait for the vendor with wait_for_decision, let the build finish " +
            $"and give the vendor the report (report); " +
            $"or tell the vendor plainly what is still pending and what they have to do " +
            $"(for example approve the plan on the review page), and stop.");
    }

    private const string VendorCodeRule =
        "The vendor code is a secret of the vendor and must never reach this conversation. " +
        "Do not read, search, list, copy, edit or write files under garrino/vendor-code or any " +
        ".hvc file. The GARRINO service writes the kit files itself; refer to the code only by the " +
        "symbol the kit gives (for example GarrinoVendorCode.Code).";

    public static readonly string[] Names = [PreEdit, PreRead, PreShell, Stop];
}
