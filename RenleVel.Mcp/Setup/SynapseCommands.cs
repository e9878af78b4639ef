using RenleVel.Core.Settings;

namespace RenleVel.Mcp.Setup;

/// <summary>
/// Synapse settings taken from Claude Code's VS Code extension
/// (<c>synapse detect</c> and <c>synapse import</c>).
/// </summary>
/// <remarks>
/// The key is written in plain text only into Claude Code's settings; the
/// GARRINO Integrator app gets it encrypted for this Windows user and never
/// displays it.
/// </remarks>
internal static class SynapseCommands
{
    /// <summary>
    /// What an import to the Claude desktop app really involves, and why it
    /// is not done from here.
    /// </summary>
    private const string DesktopNote =
        "The Claude desktop app does not take a gateway from this file: set " +
        "Synapse there in Developer > Configure Third-Party Inference.";

    /// <summary>
    /// Exit codes: NotFound when VS Code has nothing to import, Failed when a target cannot be
    /// read, Conflict when any target holds another value, NothingToDo when every variable is
    /// already the same, and Ok otherwise.
    /// </summary>
    public static int Detect(List<string> options, SetupEnvironment env, TextWriter stdout, TextWriter stderr)
    {
        // detect takes only target options, so --replace and --keep-existing are refused here as
        // unknown options.
        if (!TryReadOptions(options, false, out var targets, out _, out _))
        {
            return SetupCommands.UnknownOption("synapse detect", stderr);
        }

        var log = new SetupLog(env.LogFile, env.Clock);
        var source = SynapseImport.Read(env.VsCodeSettingsFile);
        if (source.Status != SynapseSourceStatus.Found)
        {
            stdout.WriteLine(source.Message);
            log.Info($"synapse detect: nothing to import ({source.Status}).");
            return SetupCommands.ExitNotFound;
        }

        // Every target is looked at before anything is reported: listing the
        // app, finding its settings file cannot be read, and then asking
        // where Claude Code's variables are when nothing will be imported
        // there, would be a confusing half-answer.
        var plans = new List<TargetPlan>();
        foreach (var target in targets)
        {
            var plan = LoadPlan(target, source, env, log, "synapse detect", stderr);
            if (plan is null)
            {
                return SetupCommands.ExitFailed;
            }

            plans.Add(plan);
        }

        // The shared part is said once; what differs between a user settings
        // file and the GARRINO Integrator app's own settings is said per target.
        stdout.WriteLine("Found in the VS Code settings: " + env.VsCodeSettingsFile);
        stdout.WriteLine("Base URL: " + SynapseImport.Show("ANTHROPIC_BASE_URL", source.Value("ANTHROPIC_BASE_URL")));
        // Only the names are listed. The values, including the key, are not printed here.
        stdout.WriteLine($"Variables ({source.Variables.Count}): {string.Join(", ", source.Variables.Select(v => v.Key))}");

        foreach (var plan in plans)
        {
            stdout.WriteLine();
            WriteDetect(plan, stdout);
            log.Info($"synapse detect: {plan.Label}: {plan.Items.Count} variable(s), " +
                $"{plan.Items.Count(p => p.Change == SynapseChange.Add)} to add, " +
                $"{plan.Items.Count(p => p.Change == SynapseChange.Conflict)} with another value.");
        }

        // Conflict is tested before Same. A target that mixes added and conflicting variables
        // therefore exits with Conflict.
        if (plans.Any(p => p.Items.Any(i => i.Change == SynapseChange.Conflict)))
        {
            return SetupCommands.ExitConflict;
        }

        // A mix of Same and Add variables gives Ok, because there is still something to import.
        return plans.All(p => p.Items.All(i => i.Change == SynapseChange.Same))
            ? SetupCommands.ExitNothingToDo
            : SetupCommands.ExitOk;
    }

    public static int Import(List<string> options, SetupEnvironment env, TextWriter stdout, TextWriter stderr)
    {
        if (!TryReadOptions(options, true, out var targets, out var replace, out var keep))
        {
            return SetupCommands.UnknownOption("synapse import", stderr);
        }

        // The two flags ask for opposite handling of a conflict. Giving both is a usage error,
        // caught before any file is read.
        if (replace && keep)
        {
            stderr.WriteLine("garrino-setup: use --replace or --keep-existing, not both.");
            return SetupCommands.ExitUsage;
        }

        var log = new SetupLog(env.LogFile, env.Clock);
        var source = SynapseImport.Read(env.VsCodeSettingsFile);
        if (source.Status != SynapseSourceStatus.Found)
        {
            stderr.WriteLine(source.Message + " Nothing was imported.");
            log.Info($"synapse import: nothing to import ({source.Status}).");
            return SetupCommands.ExitNotFound;
        }

        // Both targets are looked at before either is written: a settings
        // file that cannot be read must not leave the other one changed.
        var plans = new List<TargetPlan>();
        foreach (var target in targets)
        {
            var plan = LoadPlan(target, source, env, log, "synapse import", stderr);
            if (plan is null)
            {
                return SetupCommands.ExitFailed;
            }

            plans.Add(plan);
        }

        var conflicted = plans.Where(p => p.Items.Any(i => i.Change == SynapseChange.Conflict)).ToList();
        // With neither flag, one conflict in any target stops the import before any target is
        // written. With --keep-existing, conflicting values stay and only added variables are
        // written.
        if (conflicted.Count > 0 && !replace && !keep)
        {
            foreach (var plan in conflicted)
            {
                WriteConflicts(plan.Items.Where(i => i.Change == SynapseChange.Conflict).ToList(), plan.FilePath, stderr);
            }

            stderr.WriteLine(
                "Nothing was changed. Run again with --replace to use the VS Code values, " +
                "or with --keep-existing to keep these values and add only the missing variables.");
            log.Warn("synapse import: variable(s) have another value (" +
                string.Join(", ", conflicted.SelectMany(
                    p => p.Items.Where(i => i.Change == SynapseChange.Conflict)
                        .Select(i => p.Label + ": " + i.Name))) + "); nothing was changed.");
            return SetupCommands.ExitConflict;
        }

        // Targets are written in the order TryReadOptions gives. If a later target fails to write,
        // the earlier ones stay written and the exit code is Failed.
        foreach (var plan in plans)
        {
            Outcome outcome;
            try
            {
                // LoadPlan fills Settings for the app and Editor for Claude Code, so each Apply
                // method finds the member it uses.
                outcome = plan.Target == SynapseTarget.App
                    ? ApplyToApp(plan, replace)
                    : ApplyToClaude(plan, replace, env);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException)
            {
                stderr.WriteLine(
                    $"The {plan.Label} settings could not be written ({e.GetType().Name}). Nothing was imported there.");
                log.Error($"synapse import: the {plan.Label} settings could not be written ({e.GetType().Name}).");
                return SetupCommands.ExitFailed;
            }

            WriteImport(plan, outcome, stdout);
            log.Info($"synapse import: {plan.Label}: added {outcome.Added.Count}, replaced {outcome.Replaced.Count}, " +
                $"kept {outcome.Kept.Count}, same {outcome.Same.Count}." +
                (outcome.Backup is null ? "" : " Backup: " + outcome.Backup));
        }

        return SetupCommands.ExitOk;
    }

    // ---- Reading ----

    /// <summary>
    /// Where the variables go and, for an import, what to do with values
    /// that differ. Without a target, Claude Code's user settings are used.
    /// </summary>
    private static bool TryReadOptions(
        List<string> options, bool withChoice,
        out List<SynapseTarget> targets, out bool replace, out bool keep)
    {
        var wantsClaude = false;
        var wantsApp = false;
        replace = false;
        keep = false;
        targets = new List<SynapseTarget>();

        // Options match case-insensitively. Any other word makes the whole parse fail. A repeated
        // option just sets its flag again.
        foreach (var option in options)
        {
            if (option.Equals("--claude", StringComparison.OrdinalIgnoreCase))
            {
                wantsClaude = true;
            }
            else if (option.Equals("--app", StringComparison.OrdinalIgnoreCase))
            {
                wantsApp = true;
            }
            else if (withChoice && option.Equals("--replace", StringComparison.OrdinalIgnoreCase))
            {
                replace = true;
            }
            else if (withChoice && option.Equals("--keep-existing", StringComparison.OrdinalIgnoreCase))
            {
                keep = true;
            }
            else
            {
                return false;
            }
        }

        // No location given: the default remains Claude Code's settings.
        if (!wantsClaude && !wantsApp)
        {
            wantsClaude = true;
        }

        // Claude Code is added before the app whatever the option order, so it is always planned
        // and written first.
        if (wantsClaude)
        {
            targets.Add(SynapseTarget.ClaudeCode);
        }

        if (wantsApp)
        {
            targets.Add(SynapseTarget.App);
        }

        return true;
    }

    // ---- Planning ----

    /// <summary>
    /// Builds one target's plan, and also loads what is needed to apply it:
    /// Claude Code's settings file as an editor to keep every other setting,
    /// or the GARRINO Integrator app's settings.
    /// </summary>
    private static TargetPlan? LoadPlan(
        SynapseTarget target, SynapseSource source, SetupEnvironment env, SetupLog log, string command, TextWriter stderr)
    {
        if (target == SynapseTarget.App)
        {
            try
            {
                // The app's file can fail to parse (FormatException) or hold a key that cannot be
                // decrypted. Both are reported as unreadable, with nothing written.
                var settings = AppSettings.Load(env.AppSettingsFile);
                return new TargetPlan(target, env.AppSettingsFile, SynapseImport.PlanForApp(source, settings), null, settings);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException
                or System.Security.Cryptography.CryptographicException)
            {
                stderr.WriteLine(
                    $"The GARRINO Integrator app's settings file could not be read ({e.GetType().Name}). Nothing was imported.");
                log.Error($"{command}: the app's settings file could not be read ({e.GetType().Name}).");
                return null;
            }
        }

        // editor is non-null whenever this returns true, which the ! below relies on.
        if (!TryLoadClaude(env, log, command, stderr, out var editor))
        {
            return null;
        }

        var variables = SynapseImport.Plan(source, editor!);
        return new TargetPlan(target, env.ClaudeSettingsFile, variables, editor, null);
    }

    private static void WriteDetect(TargetPlan plan, TextWriter stdout)
    {
        // When nothing differs, the explanation of where an import would write is left out.
        if (plan.Items.All(p => p.Change == SynapseChange.Same))
        {
            stdout.WriteLine("They are all in " + plan.FilePath + " already, with the same values. Nothing to import.");
            return;
        }

        if (plan.Target == SynapseTarget.App)
        {
            stdout.WriteLine(
                "An import writes the base URL and the proxy list into [synapse] of " + plan.FilePath +
                ", and the key encrypted for this Windows user.");
            stdout.WriteLine("The GARRINO Integrator app reads them from there. The key is never shown.");
        }
        else
        {
            stdout.WriteLine(
                $"An import copies them into the \"env\" block of {plan.FilePath}, the key (ANTHROPIC_AUTH_TOKEN) in plain text.");
            stdout.WriteLine("The Claude Code CLI and the VS Code extension read them from there.");
            stdout.WriteLine(DesktopNote);
        }

        var same = plan.Items.Where(p => p.Change == SynapseChange.Same).Select(p => p.Name).ToList();
        if (same.Count > 0)
        {
            stdout.WriteLine("Already there with the same value: " + string.Join(", ", same) + ".");
        }

        WriteConflicts(plan.Items.Where(p => p.Change == SynapseChange.Conflict).ToList(), plan.FilePath, stdout);
    }

    // ---- Applying ----

    /// <summary>
    /// What Claude Code reads: the same <c>env</c> block of the user
    /// settings file that the CLI and the VS Code extension share, so one
    /// application reaches every one of them.
    /// </summary>
    private static Outcome ApplyToClaude(TargetPlan plan, bool replace, SetupEnvironment env)
    {
        var outcome = new Outcome();
        foreach (var item in plan.Items)
        {
            // Only Add items, and Conflict items under --replace, are set. Classify still records
            // the others for the report.
            if (Classify(item, replace, outcome))
            {
                plan.Editor!.SetEnv(item.Name, item.NewValue);
            }
        }

        // Save runs even when nothing was set. Its result is kept as the backup path, which is
        // null when no backup was made.
        outcome.Backup = plan.Editor!.Save(env.Clock());
        return outcome;
    }

    /// <summary>
    /// What the GARRINO Integrator app reads: the base URL becomes
    /// <see cref="AppSettings.SynapseBaseUrl"/>, the proxy list
    /// <see cref="AppSettings.SynapseNoProxyHosts"/> and the key is stored
    /// encrypted (<c>synapse:auth_token</c>).
    /// </summary>
    private static Outcome ApplyToApp(TargetPlan plan, bool replace)
    {
        var outcome = new Outcome();
        // Non-null for app plans, because LoadPlan passes the loaded settings for that target
        // only.
        var settings = plan.Settings!;
        string? secret = null;
        foreach (var item in plan.Items)
        {
            if (!Classify(item, replace, outcome))
            {
                continue;
            }

            // Only three settings change; the other variables have no
            // setting in the app.
            switch (item.Name)
            {
                case "ANTHROPIC_BASE_URL":
                    settings.SynapseBaseUrl = item.NewValue;
                    break;
                case "NO_PROXY":
                    settings.SynapseNoProxyHosts = item.NewValue;
                    break;
                case "ANTHROPIC_AUTH_TOKEN":
                    secret = item.NewValue;
                    break;
            }
        }

        // A key that is already stored with the same value is stored again.
        var token = plan.Items.First(i => i.Name == "ANTHROPIC_AUTH_TOKEN");
        var keyAlreadyThere = settings.Get("synapse", "auth_token", "").Trim().Length > 0;
        if (secret is null && token.Change == SynapseChange.Same && keyAlreadyThere)
        {
            secret = token.NewValue;
        }

        // Whenever a key is stored and unchanged, this branch runs, so the app's file is written
        // even when outcome.Changed is false.
        if (secret is not null)
        {
            // SetSecret writes the whole file; the two settings changed
            // above are part of that write.
            new DpapiCredentialStore(settings).SetSecret("synapse", secret);
        }
        else if (outcome.Changed)
        {
            settings.Save();
        }

        return outcome;
    }

    /// <summary>
    /// Tells one variable's outcome apart and sorts it into the result.
    /// </summary>
    /// <returns>True when the variable's value should be stored; false when
    /// what is already there is kept.</returns>
    private static bool Classify(SynapsePlanItem item, bool replace, Outcome outcome)
    {
        // Add is stored whatever replace is. The default case covers Same.
        switch (item.Change)
        {
            case SynapseChange.Add:
                outcome.Added.Add(item.Name);
                return true;
            case SynapseChange.Conflict:
                if (replace)
                {
                    outcome.Replaced.Add(item.Name);
                    return true;
                }

                outcome.Kept.Add(item.Name);
                return false;
            default:
                outcome.Same.Add(item.Name);
                return false;
        }
    }

    private static void WriteImport(TargetPlan plan, Outcome outcome, TextWriter stdout)
    {
        var parts = new List<string>();
        Add(parts, "added", outcome.Added);
        Add(parts, "replaced", outcome.Replaced);
        Add(parts, "kept your value of", outcome.Kept);
        Add(parts, "already the same", outcome.Same);

        var where = plan.Target == SynapseTarget.App
            ? "the GARRINO Integrator app (" + plan.FilePath + ")"
            : plan.FilePath;
        // Changed counts only added and replaced variables. Kept conflicts and same values leave
        // it false.
        stdout.WriteLine(outcome.Changed
            ? $"Synapse settings imported into {where}: {string.Join("; ", parts)}."
            : $"Nothing had to change in {where}: {string.Join("; ", parts)}.");

        // The app target gets no backup line and no session advice.
        if (plan.Target == SynapseTarget.App)
        {
            if (outcome.Changed)
            {
                stdout.WriteLine("No backup is made of the app's settings file: only these settings change, and the key is stored encrypted.");
                stdout.WriteLine("Restart the GARRINO Integrator app if it is open, to use the new settings.");
            }

            return;
        }

        // A backup may exist even when nothing changed, because ApplyToClaude always saves.
        if (outcome.Backup is not null)
        {
            stdout.WriteLine("Backup of the file as it was before: " + outcome.Backup);
        }
        else if (outcome.Changed)
        {
            stdout.WriteLine("There was no settings file before, so there was nothing to back up.");
        }

        if (outcome.Changed)
        {
            stdout.WriteLine("Start a new Claude Code session (in VS Code: Developer: Reload Window) to use Synapse.");
            stdout.WriteLine(DesktopNote);
        }
    }

    private static void Add(List<string> parts, string label, List<string> names)
    {
        if (names.Count > 0)
        {
            parts.Add(label + " " + string.Join(", ", names));
        }
    }

    /// <summary>
    /// Variables that already exist with another value, their current value
    /// first and then the one that would come over, each in the form that
    /// <see cref="SynapseImport.Show"/> gives.
    /// </summary>
    private static void WriteConflicts(IReadOnlyList<SynapsePlanItem> conflicts, string file, TextWriter writer)
    {
        // An empty list prints nothing, not even the header, so callers can pass the filtered list
        // without checking it.
        if (conflicts.Count == 0)
        {
            return;
        }

        writer.WriteLine("These variables already have another value in " + file + ":");
        foreach (var item in conflicts)
        {
            writer.WriteLine("  " + item.Name);
            // A current value that is not text shows its Unreadable note. A secret shows only its
            // length.
            writer.WriteLine("    now:     " + Current(item));
            writer.WriteLine("    VS Code: " + SynapseImport.Show(item.Name, item.NewValue));
        }
    }

    private static string Current(SynapsePlanItem item)
        => item.OldValue is null ? item.Unreadable ?? "(unknown)" : SynapseImport.Show(item.Name, item.OldValue);

    private static bool TryLoadClaude(
        SetupEnvironment env, SetupLog log, string command, TextWriter stderr, out ClaudeSettingsEditor? editor)
    {
        editor = null;
        try
        {
            editor = ClaudeSettingsEditor.Load(env.ClaudeSettingsFile);
            // Reading from the env block checks the part that is about to
            // be used.
            editor.GetEnv("ANTHROPIC_BASE_URL");
            return true;
        }
        catch (SettingsFormatException e)
        {
            stderr.WriteLine(e.Message);
            log.Error(command + ": the Claude Code settings file cannot be used; it was not changed.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            stderr.WriteLine("The Claude Code settings file could not be read (" + e.GetType().Name + ").");
            log.Error(command + ": the Claude Code settings file could not be read (" + e.GetType().Name + ").");
        }

        return false;
    }

    /// <summary>
    /// One destination's plan: what is there, what would change, and what is
    /// needed to apply it — Claude Code's own settings file as an editor, or
    /// the GARRINO Integrator app's settings.
    /// </summary>
    private sealed record TargetPlan(
        SynapseTarget Target,
        string FilePath,
        IReadOnlyList<SynapsePlanItem> Items,
        ClaudeSettingsEditor? Editor,
        AppSettings? Settings)
    {
        /// <summary>
        /// Used in messages and log lines to name the target.
        /// </summary>
        public string Label => Target == SynapseTarget.App ? "GARRINO Integrator app" : "Claude Code";
    }

    /// <summary>What an import changed, for the reports afterwards.</summary>
    /// <remarks>
    /// <see cref="Changed"/> is about what was imported, not about whether a
    /// backup was made.
    /// </remarks>
    private sealed class Outcome
    {
        public List<string> Added { get; } = new();
        public List<string> Replaced { get; } = new();
        public List<string> Kept { get; } = new();
        public List<string> Same { get; } = new();
        public bool Changed => Added.Count + Replaced.Count > 0;
        public string? Backup { get; set; }
    }
}

/// <summary>
/// The Anthropic settings found in Claude Code's VS Code extension.
/// </summary>
internal sealed record SynapseSource(
    SynapseSourceStatus Status,
    string Message,
    IReadOnlyList<KeyValuePair<string, string>> Variables)
{
    /// <summary>
    /// The value of one of the settings, or null when it is not among them.
    /// </summary>
    public string Value(string name)
        => Variables.FirstOrDefault(v => v.Key == name).Value;
}
