/*
 * Implements the four setup subcommands: apply, verify, remove and status. Each takes an option
 * list, the environment and two writers, and returns an exit code. Settings changes go through
 * ClaudeSettingsEditor and token access through TokenStore, while plugin work runs the claude
 * command found on PATH with fixed argument lists and a timeout for each call. Apply saves the
 * settings before it tries the install, so they stay written if claude is missing or the install
 * fails; remove carries on past each failed step. Verify and status read the plugin list and the
 * cached exe, and status starts that exe only when its signature policy is not Fail.
 */
using RenleVel.Core.Building;

namespace RenleVel.Mcp.Setup;

/// <summary>
/// The setup operations: apply, verify, remove and status.
/// Every write goes through <see cref="ClaudeSettingsEditor"/> and
/// <see cref="TokenStore"/>; this class only decides what to write and runs
/// Claude Code with argument lists.
/// </summary>
internal static class SetupOperations
{
    /// <summary>
    /// Limits handed to the process runner for each kind of call; the five-second one bounds the
    /// cached exe's --min-helper-version query in HelperCheckText, and the others bound claude
    /// calls.
    /// </summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromSeconds(180);
    private static readonly TimeSpan UpdateTimeout = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RemoveTimeout = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan MinVersionTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The claude command that PATH resolution gave us.
    /// </summary>
    private static string? FindClaude(SetupEnvironment env)
    {
        // Searches PATH for "claude" with .exe and .cmd as candidate extensions; null means not
        // found, which each operation handles as its own case.
        return PrerequisiteCheck.FindOnPath(env, "claude", [".exe", ".cmd"]);
    }

    private static ProcessResult RunClaude(SetupEnvironment env, string claude, TimeSpan timeout, params string[] args)
    {
        // Every claude call uses the system temp folder as its working directory and passes its
        // arguments as a list, never as one joined command string.
        return env.ProcessRunner.Run(claude, args, Path.GetTempPath(), timeout);
    }

    /// <summary>
    /// One short, single-line summary of a failed Claude Code call: the first
    /// 500 characters of its scrubbed output, with line breaks folded into
    /// one space.
    /// </summary>
    private static string Brief(ProcessResult result)
    {
        // Prefers stderr, and falls back to stdout only when stderr is empty or whitespace.
        string output = string.IsNullOrWhiteSpace(result.StdErr) ? result.StdOut : result.StdErr;
        // A timeout wins over any output, so text from a process that was stopped is not reported.
        if (result.TimedOut)
        {
            return "it did not finish in time";
        }

        // Scrubs first, then splits on CR and LF, trims each piece, drops empty ones and joins
        // with single spaces; e.g. "Error:\r\n  bad token\n" becomes "Error: bad token".
        string oneLine = string.Join(' ', SetupLog.Scrub(output)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // Reached when the output was empty or only whitespace, leaving the exit code as the only
        // fact to report.
        if (oneLine.Length == 0)
        {
            return $"exit code {result.ExitCode}, no output";
        }

        // Longer text is cut to 500 characters plus "...", so 700 characters of output give a
        // 503-character summary.
        return oneLine.Length <= 500 ? oneLine : oneLine[..500] + "...";
    }

    // ------------------------------------------------------------------
    // apply
    // ------------------------------------------------------------------

    /// <summary>
    /// Writes the marketplace entry and deny rules, then installs the plugin.
    /// The settings are put in place whether or not Claude Code is available: a
    /// machine that is not ready yet still gets the line in place, so the
    /// install goes through the moment Claude Code appears. Running the command
    /// again is safe.
    /// </summary>
    public static int Apply(List<string> options, SetupEnvironment env, TextWriter stdout, TextWriter stderr)
    {
        string? urlOverride = null;
        // Only --url followed by a value is accepted; any other token, including a trailing --url
        // with nothing after it, stops with the usage error. Given twice, the last value wins.
        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].Equals("--url", StringComparison.OrdinalIgnoreCase) && i + 1 < options.Count)
            {
                // The pre-increment consumes the value, so the loop does not treat the address
                // itself as an option.
                urlOverride = options[++i];
                continue;
            }

            return SetupCommands.UnknownOption("setup apply", stderr);
        }

        // Points only at an address the helper accepts.
        string catalogUrl = urlOverride ?? env.CatalogUrl;
        // Checked before the log is opened or any file is touched, so a bad address changes
        // nothing and returns the usage code rather than ExitFailed.
        if (!SetupCommands.IsAcceptableUrl(catalogUrl))
        {
            stderr.WriteLine("garrino-setup: the catalog address must be an https address (http only for localhost).");
            return SetupCommands.ExitUsage;
        }

        var log = new SetupLog(env.LogFile, env.Clock);

        // A missing helper stops the command before any write, because the marketplace entry
        // written below names env.HelperPath.
        if (!File.Exists(env.HelperPath))
        {
            stderr.WriteLine("The helper is not installed at " + env.HelperPath + ". Run GARRINO-Integrator-Setup.exe first.");
            log.Error("setup apply: the helper is not installed; nothing was done.");
            return SetupCommands.ExitFailed;
        }

        // A missing or an unreadable token is worth a plain warning, but it
        // does not stop the wiring below: a token can be stored later with
        // `auth set`.
        if (new TokenStore(env.TokenFile).Load().Token == null)
        {
            // The warning goes to stderr and the log only; it does not change the exit code.
            string warning = "Warning: no token is stored, so Claude Code cannot download the plugin yet. " +
                             "Run: garrino-setup auth set";
            stderr.WriteLine(warning);
            log.Warn("setup apply: no usable token is stored.");
        }

        try
        {
            // Load, change and save run as one sequence inside the try, so a format or IO failure
            // at any step leaves the rest undone. Save receives the current time and returns the
            // backup path, or null when no backup was written.
            var editor = ClaudeSettingsEditor.Load(env.ClaudeSettingsFile);
            string action = editor.SetMarketplace(catalogUrl, env.HelperPath);
            IReadOnlyList<string> added = editor.AddDenyRules();
            string? backup = editor.Save(env.Clock());
            string line = $"Settings: marketplace entry {action}, {added.Count} deny rule(s) added" +
                (backup == null ? "." : "; the old file was saved as " + backup + ".");
            stdout.WriteLine(line);
            log.Info("setup apply: " + line);
        }
        catch (SettingsFormatException ex)
        {
            // The exception's own message is shown; the editor is never saved on this path.
            stderr.WriteLine(ex.Message);
            log.Error("setup apply: the settings file cannot be used; it was not changed.");
            return SetupCommands.ExitFailed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the exception's type name is written out, not its message.
            stderr.WriteLine("The settings file could not be written (" + ex.GetType().Name + ").");
            log.Error("setup apply: the settings file could not be written (" + ex.GetType().Name + ").");
            return SetupCommands.ExitFailed;
        }

        // From here on the settings are already saved, so every failure below says they stay
        // written.
        string? claude = FindClaude(env);
        if (claude == null)
        {
            stderr.WriteLine("The settings are written, but the claude command was not found, so the plugin was not installed. " +
                             "Install Claude Code, then run setup apply again.");
            log.Error("setup apply: claude was not found; the plugin was not installed (settings stay written).");
            return SetupCommands.ExitFailed;
        }

        ProcessResult install = RunClaude(env, claude, InstallTimeout, "plugin", "install", "garrino@norvevo-garrino", "--json");
        if (install.ExitCode != 0)
        {
            // Refresh the marketplace and try once more.
            log.Warn("setup apply: the install failed (" + Brief(install) + "); updating the marketplace and trying once more.");
            // The update's result is only logged; the second install runs whether or not the
            // update succeeded.
            ProcessResult update = RunClaude(env, claude, UpdateTimeout, "plugin", "marketplace", "update", "norvevo-garrino");
            if (update.ExitCode != 0)
            {
                log.Warn("setup apply: the marketplace update failed (" + Brief(update) + ").");
            }

            // The retry replaces the first result, so the checks below see only the last attempt.
            install = RunClaude(env, claude, InstallTimeout, "plugin", "install", "garrino@norvevo-garrino", "--json");
        }

        if (install.ExitCode == 0)
        {
            stdout.WriteLine("Plugin garrino@norvevo-garrino installed.");
            log.Info("setup apply: plugin garrino@norvevo-garrino installed.");
            return SetupCommands.ExitOk;
        }

        string detail = Brief(install);
        // A non-zero exit whose summary mentions "already installed", in any case, counts as
        // success, so running apply again still ends with ExitOk.
        if (detail.Contains("already installed", StringComparison.OrdinalIgnoreCase))
        {
            stdout.WriteLine("Plugin garrino@norvevo-garrino is already installed.");
            log.Info("setup apply: the plugin was already installed.");
            return SetupCommands.ExitOk;
        }

        // Both the summary and the manual command go to stderr, and the exit code is ExitFailed.
        stderr.WriteLine("The plugin could not be installed: " + detail);
        stderr.WriteLine("The settings stay written. Fix the problem and run setup apply again, " +
                         "or run: claude plugin install garrino@norvevo-garrino");
        log.Error("setup apply: the install failed (" + detail + "); the settings stay written.");
        return SetupCommands.ExitFailed;
    }

    // ------------------------------------------------------------------
    // verify
    // ------------------------------------------------------------------

    /// <summary>
    /// Reports the current state. The problems are the rows, and the exit code
    /// only says whether a row is a failure (1) or all are warnings/ok (0).
    /// </summary>
    public static int Verify(List<string> options, SetupEnvironment env, TextWriter stdout, TextWriter stderr)
    {
        // Verify takes no options at all.
        if (options.Count > 0)
        {
            return SetupCommands.UnknownOption("setup verify", stderr);
        }

        // Rows are added in a fixed order: plugin, cached-exe, then signature only when the exe
        // exists, so there are two or three rows.
        var rows = new List<CheckItem>();

        string? claude = FindClaude(env);
        InstalledPlugin? plugin = null;
        if (claude == null)
        {
            rows.Add(new CheckItem("plugin", CheckStatus.Fail,
                "The claude command was not found, so the plugin cannot be checked.",
                "Install Claude Code, then run setup apply."));
        }
        else
        {
            ProcessResult list = RunClaude(env, claude, ListTimeout, "plugin", "list", "--json");
            // Find runs only on a zero exit; the IsJson test below also catches a zero exit whose
            // output is not JSON.
            plugin = list.ExitCode == 0 ? PluginListReader.Find(list.StdOut) : null;
            // A failed or unparsable list gives a Fail row even if the plugin is in fact
            // installed.
            if (list.ExitCode != 0 || !PluginListReader.IsJson(list.StdOut))
            {
                rows.Add(new CheckItem("plugin", CheckStatus.Fail,
                    "claude plugin list did not give a usable answer (" + Brief(list) + ").",
                    "Run: claude plugin list"));
            }
            else if (plugin == null)
            {
                rows.Add(new CheckItem("plugin", CheckStatus.Fail,
                    "garrino@norvevo-garrino is not installed.",
                    "Run: garrino-setup setup apply"));
            }
            else
            {
                string version = plugin.Version == null ? "" : " (version " + plugin.Version + ")";
                // Enabled has three states: true gives Ok, false gives Fail, and null (not
                // reported) gives Warn.
                if (plugin.Enabled == true)
                {
                    rows.Add(new CheckItem("plugin", CheckStatus.Ok,
                        "garrino@norvevo-garrino is installed and enabled" + version + "."));
                }
                else if (plugin.Enabled == false)
                {
                    rows.Add(new CheckItem("plugin", CheckStatus.Fail,
                        "garrino@norvevo-garrino is installed but disabled" + version + ".",
                        "Run: claude plugin enable garrino@norvevo-garrino"));
                }
                else
                {
                    rows.Add(new CheckItem("plugin", CheckStatus.Warn,
                        "garrino@norvevo-garrino is installed" + version + "; Claude Code did not say whether it is enabled.",
                        "Run: claude plugin list"));
                }
            }
        }

        // Runs even when claude is missing or the plugin was not found, passing a null install
        // path; CachedPlugin.Find decides where to look then.
        CachedExe cached = CachedPlugin.Find(env, plugin?.InstallPath);
        if (cached.Exists)
        {
            rows.Add(new CheckItem("cached-exe", CheckStatus.Ok,
                "The plugin's garrino-mcp.exe is in Claude Code's cache (" + cached.ExePath + ")."));

            // ExePath is taken as set whenever Exists is true. The policy's status becomes the
            // row's status, so an untrusted signature alone can make verify fail.
            SignatureResult signature = env.SignatureChecker(cached.ExePath!, env.ExpectedPublisher);
            SignaturePolicyResult policy = SignatureCheck.Evaluate(signature, env.ExpectedPublisher);
            rows.Add(new CheckItem("signature", policy.Status, policy.Message));
        }
        else
        {
            // ExePath may be set even when the file is missing, naming the place that was
            // searched.
            rows.Add(new CheckItem("cached-exe", CheckStatus.Fail,
                "The plugin's garrino-mcp.exe was not found in Claude Code's cache" +
                (cached.ExePath == null ? "." : " (looked at " + cached.ExePath + ")."),
                "Run: garrino-setup setup apply"));
        }

        foreach (CheckItem row in rows)
        {
            SetupCommands.WriteItem(stdout, row);
        }

        // These instructions are printed whatever the rows say.
        stdout.WriteLine();
        stdout.WriteLine("Next, in a new Claude Code session:");
        stdout.WriteLine("  1. Start Claude Code again (a session that was already open does not see the plugin).");
        stdout.WriteLine("  2. Run /mcp: plugin:garrino:integration must be listed as connected.");
        stdout.WriteLine("  3. Type /garrino: and check that /garrino:integrate is listed.");

        // E.g. rows Ok, Warn and Fail log "1 ok, 1 warning(s), 1 failure(s)" and return
        // ExitFailed; warnings alone still return ExitOk.
        int failures = rows.Count(i => i.Status == CheckStatus.Fail);
        int warnings = rows.Count(i => i.Status == CheckStatus.Warn);
        var log = new SetupLog(env.LogFile, env.Clock);
        log.Info($"setup verify: {rows.Count - failures - warnings} ok, {warnings} warning(s), {failures} failure(s).");
        foreach (CheckItem row in rows.Where(i => i.Status != CheckStatus.Ok))
        {
            // Only rows that are not Ok are logged in detail, with their messages scrubbed.
            log.Info($"setup verify: {SetupCommands.Label(row.Status)} {row.Name}: {SetupLog.Scrub(row.Message)}");
        }

        return failures > 0 ? SetupCommands.ExitFailed : SetupCommands.ExitOk;
    }

    // ------------------------------------------------------------------
    // remove
    // ------------------------------------------------------------------

    /// <summary>
    /// Takes out what this tool put in: the plugin and the marketplace (through
    /// Claude Code), the settings entries (keeping the rest of the file), and
    /// the stored token.
    /// </summary>
    public static int Remove(List<string> options, SetupEnvironment env, TextWriter stdout, TextWriter stderr)
    {
        // Remove takes no options.
        if (options.Count > 0)
        {
            return SetupCommands.UnknownOption("setup remove", stderr);
        }

        var log = new SetupLog(env.LogFile, env.Clock);
        // Note writes to stdout and Warn to stderr, and both log with the same prefix; neither
        // changes the exit code.
        void Note(string text)
        {
            stdout.WriteLine(text);
            log.Info("setup remove: " + text);
        }

        void Warn(string text)
        {
            stderr.WriteLine("Warning: " + text);
            log.Warn("setup remove: " + text);
        }

        string? claude = FindClaude(env);
        if (claude == null)
        {
            // Without Claude Code the settings and the token can still go.
            Warn("The claude command was not found, so the plugin and the marketplace were not removed through Claude Code.");
        }
        else
        {
            // Uninstall comes before the marketplace removal; a failure of either is only a
            // warning and the next step still runs.
            ProcessResult uninstall = RunClaude(env, claude, RemoveTimeout, "plugin", "uninstall", "garrino@norvevo-garrino");
            if (uninstall.ExitCode == 0)
            {
                Note("Plugin uninstalled.");
            }
            else
            {
                Warn("The plugin was not uninstalled (" + Brief(uninstall) + ").");
            }

            ProcessResult remove = RunClaude(env, claude, RemoveTimeout, "plugin", "marketplace", "remove", "norvevo-garrino");
            if (remove.ExitCode == 0)
            {
                Note("Marketplace removed.");
            }
            else
            {
                Warn("The marketplace was not removed through Claude Code (" + Brief(remove) + ").");
            }
        }

        // Only a settings failure changes this; claude and token problems end as warnings with
        // ExitOk.
        int exitCode = SetupCommands.ExitOk;
        try
        {
            var editor = ClaudeSettingsEditor.Load(env.ClaudeSettingsFile);
            (bool marketplace, bool enabled) = editor.RemoveMarketplace();
            // Save is called even when nothing was removed, and may return a backup path either
            // way.
            string? backup = editor.Save(env.Clock());
            bool anything = marketplace || enabled;
            // E.g. marketplace true, enabled false and no backup print "Settings: the marketplace
            // entry removed."; both false print "Settings: nothing to remove."
            Note(anything
                ? "Settings: the marketplace entry" + (enabled ? " and the plugin's enabled flag" : "") + " removed" +
                  (backup == null ? "." : "; the old file was saved as " + backup + ".")
                : "Settings: nothing to remove.");
        }
        catch (SettingsFormatException ex)
        {
            stderr.WriteLine(ex.Message);
            log.Error("setup remove: the settings file cannot be used; it was not changed.");
            exitCode = SetupCommands.ExitFailed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            stderr.WriteLine("The settings file could not be written (" + ex.GetType().Name + ").");
            log.Error("setup remove: the settings file could not be written (" + ex.GetType().Name + ").");
            exitCode = SetupCommands.ExitFailed;
        }

        try
        {
            // Runs whatever happened to the settings, so a settings failure still deletes the
            // token.
            new TokenStore(env.TokenFile).Delete();
            // The message does not claim that a token existed before.
            Note("The stored token was deleted (if there was one).");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Warn("The stored token could not be deleted (" + ex.GetType().Name + ").");
        }

        log.Info($"setup remove: finished with exit code {exitCode}.");
        return exitCode;
    }

    // ------------------------------------------------------------------
    // status
    // ------------------------------------------------------------------

    /// <summary>
    /// A read-only picture: what is installed, which versions, the proxy, and
    /// whether the cached exe agrees with the installed helper.
    /// </summary>
    public static int Status(List<string> options, SetupEnvironment env, TextWriter stdout, TextWriter stderr)
    {
        if (options.Count > 0)
        {
            return SetupCommands.UnknownOption("status", stderr);
        }

        var report = new System.Text.StringBuilder();
        // Pads "label:" to 24 characters so the values line up; "Token:" is six characters and is
        // followed by 18 spaces.
        void Line(string label, string value) =>
            report.AppendLine((label + ":").PadRight(24) + value);

        // The version of the running executable, shown next to the installed helper's version
        // below.
        Line("Helper (this exe)", McpHost.Version);

        // Only the installed version is read here.
        HelperVersionResult helper = HelperVersionCheck.Evaluate(env.HelperPath, null);
        // A null installed version is reported as not installed, together with the path that was
        // checked.
        Line("Helper (installed)", helper.Installed == null
            ? "not installed (" + env.HelperPath + ")"
            : $"{helper.Installed} ({env.HelperPath})");

        TokenLoad token = new TokenStore(env.TokenFile).Load();
        // Three outcomes: a usable token, a file that exists but did not load (with the load's
        // reason), or no file; a second TokenStore is made just to ask Exists.
        Line("Token", token.Token != null ? "stored" :
            (new TokenStore(env.TokenFile).Exists ? "unreadable: " + token.Reason : "not stored"));

        if (token.Token == null)
        {
            Line("Catalog", "not checked (no usable token)");
        }
        else
        {
            // The catalog is only probed with a usable token. The text is the probe kind's name
            // plus any HTTP status, e.g. "Ok (HTTP 200), plugin version in the catalog: 1.2.0".
            ProbeResult probe = CatalogProbe.Run(env, env.CatalogUrl, token.Token);
            string served = probe.Kind.ToString() + (probe.HttpStatus is int s ? $" (HTTP {s})" : "");
            if (probe.Kind == ProbeKind.Ok)
            {
                served += probe.PluginVersion != null
                    ? ", plugin version in the catalog: " + probe.PluginVersion
                    : ", the answer has no version of the plugin";
            }
            else
            {
                served += ": " + probe.Message;
            }

            Line("Catalog", served);
        }

        string? claude = FindClaude(env);
        InstalledPlugin? plugin = null;
        // Unlike verify, a missing claude or a failed list is not reported here; plugin stays null
        // and the cache lookup and version lines fall back.
        if (claude != null)
        {
            ProcessResult list = RunClaude(env, claude, ListTimeout, "plugin", "list", "--json");
            plugin = list.ExitCode == 0 ? PluginListReader.Find(list.StdOut) : null;
        }

        CachedExe cached = CachedPlugin.Find(env, plugin?.InstallPath);
        // claude plugin list can know the version even while the cached exe is
        // missing.
        if (plugin?.Version != null)
        {
            Line("Installed plugin", plugin.Version + " (from claude plugin list)");
        }
        else if (cached.FolderVersion != null)
        {
            Line("Installed plugin", cached.FolderVersion + " (from the cache folder)");
        }
        else
        {
            Line("Installed plugin", "not found");
        }

        // The proxy line is computed from the configured catalog address, independent of whether a
        // token is stored.
        Line("Proxy", ProxyText(env));

        // Both the signature line and the helper check need the cached exe, so both are skipped
        // together.
        if (!cached.Exists)
        {
            Line("Signature (cached)", "not checked (no cached garrino-mcp.exe)");
            Line("Helper version check", "skipped (no cached garrino-mcp.exe to ask)");
        }
        else
        {
            SignatureResult signature = env.SignatureChecker(cached.ExePath!, env.ExpectedPublisher);
            SignaturePolicyResult policy = SignatureCheck.Evaluate(signature, env.ExpectedPublisher);
            Line("Signature (cached)", SetupCommands.Label(policy.Status) + ": " + policy.Message);
            // The policy is passed along so the cached exe is started only when its signature did
            // not fail.
            Line("Helper version check", HelperCheckText(env, cached.ExePath!, policy));
        }

        // The whole report is scrubbed once before it is written, and status always returns ExitOk
        // because it only reports.
        stdout.Write(SetupLog.Scrub(report.ToString()));
        return SetupCommands.ExitOk;
    }

    /// <summary>
    /// The plugin's own helper-version check: the lowest helper its garrino-mcp.exe
    /// needs, against the helper's version. Skipped when the cached exe did not
    /// pass the signature check (it is not started then) or did not tell its
    /// lowest helper version.
    /// </summary>
    private static string HelperCheckText(SetupEnvironment env, string cachedExe, SignaturePolicyResult policy)
    {
        // Only Fail blocks the run; a Warn signature still lets the exe be started.
        if (policy.Status == CheckStatus.Fail)
        {
            return "skipped (the cached exe is not trusted, so it was not started)";
        }

        // Starts the cached exe with the single argument --min-helper-version, the temp folder as
        // working directory and a five-second limit.
        ProcessResult result = env.ProcessRunner.Run(cachedExe, ["--min-helper-version"], Path.GetTempPath(), MinVersionTimeout);
        // Needs exit code zero and output that parses as a three-part version after scrubbing and
        // trimming, e.g. "1.4.0\n" gives 1.4.0; anything else gives null.
        Version? required = result.ExitCode == 0
            ? HelperVersionCheck.ParseThreeParts(SetupLog.Scrub(result.StdOut).Trim())
            : null;
        if (required == null)
        {
            return "skipped (the cached exe did not tell its lowest helper version)";
        }

        // This time Evaluate gets the required version, unlike the status call that passes null.
        HelperVersionResult evaluated = HelperVersionCheck.Evaluate(env.HelperPath, required);
        // Missing and OutOfDate get their own text, with Notice taken as set for OutOfDate; every
        // other state is shown as OK with both versions.
        return evaluated.State switch
        {
            HelperVersionState.Missing => "nothing to check (the helper is not installed)",
            HelperVersionState.OutOfDate => evaluated.Notice!,
            _ => $"OK (helper {evaluated.Installed}, the plugin needs {required} or later)",
        };
    }

    /// <summary>
    /// Where the helper's catalog call would go: the named proxy when one is in
    /// use, "direct" when none is. Credentials in a proxy address are never
    /// shown.
    /// </summary>
    internal static string ProxyText(SetupEnvironment env)
    {
        try
        {
            // A malformed catalog address throws UriFormatException here, which the catch below
            // turns into "unknown".
            var catalog = new Uri(env.CatalogUrl);
            Uri? proxy = env.ProxyResolver(catalog);
            // A null proxy and a proxy equal to the catalog address both mean a direct call.
            // Otherwise only scheme, host and port are printed, so user info and any path in the
            // proxy address are left out.
            return proxy == null || proxy == catalog
                ? "direct"
                : $"{proxy.Scheme}://{proxy.Host}:{proxy.Port}";
        }
        catch (Exception ex) when (ex is UriFormatException or InvalidOperationException or NotSupportedException)
        {
            // Errors from parsing the address or from the resolver give "unknown" instead of
            // stopping the status report.
            return "unknown";
        }
    }
}
