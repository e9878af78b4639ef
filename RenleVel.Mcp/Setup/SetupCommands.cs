/*
 * Maps command-line words to the setup tool's commands and turns each outcome into an exit code.
 * RunConsole wraps the standard streams in UTF-8 and calls Run. Run catches any failure except
 * out-of-memory, reports only the exception's type name, and logs it. Dispatch lowercases the
 * first two words as command and action, then hands the remaining words as options to handlers
 * here or in SetupOperations and SynapseCommands. AuthSet reads a token, normalizes it, can probe
 * the catalog, and saves it through Store, while AuthHeader prints the saved token. Every handler
 * takes its paths, clock and input from one SetupEnvironment and writes outcome lines to SetupLog.
 */
using System.Text;
using System.Text.Json;

namespace RenleVel.Mcp.Setup;

/// <summary>The user-facing commands of the setup tool.</summary>
internal static class SetupCommands
{
    /// <summary>Done.</summary>
    public const int ExitOk = 0;
    /// <summary>Failed with a message on stderr.</summary>
    public const int ExitFailed = 1;
    /// <summary>No valid token was given; nothing was stored.</summary>
    public const int ExitBadToken = 2;
    /// <summary>The server refused the token; nothing was stored.</summary>
    public const int ExitRefused = 3;
    /// <summary>Done, but the server could not check the token.</summary>
    public const int ExitUnchecked = 4;
    public const int ExitConflict = 5;
    public const int ExitNothingToDo = 6;
    public const int ExitNotFound = 7;

    /// <summary>
    /// Returned for an unknown command, action or option, and for a catalog address that
    /// IsAcceptableUrl rejects. It is the usage code of the BSD sysexits convention.
    /// </summary>
    public const int ExitUsage = 64;

    /// <summary>
    /// The closing quotes of the raw string set how much indentation is stripped, so the text
    /// prints flush left. Help prints it on stdout; an error prints it on stderr.
    /// </summary>
    private const string Usage = """
        Usage: garrino-setup <command>

          setup check [--json] [--without-plugin]  Check the prerequisites (Windows, Claude Code, git, Sentinel GARRINO).
                                                   --without-plugin: the app only, so Claude Code is not checked.
          setup apply                            Write the marketplace entry for Claude Code and install the plugin.
          setup verify                           Check that the plugin is installed and its exe is signed.
          setup remove                           Uninstall the plugin and remove the marketplace entry and the token.
          auth set [--url <catalog>] [--no-check]  Store the token (from GARRINO_SETUP_TOKEN or one line of input).
          auth header                            Print the authorization header as JSON (used by Claude Code).
          auth clear                             Delete the stored token.
          synapse detect [--claude] [--app]      Look for the Synapse settings in VS Code (never shows the key).
          synapse import [--claude] [--app] [--replace|--keep-existing]
                                                 Copy them to Claude Code (env block of ~/.claude/settings.json)
                                                 and/or to the GARRINO Integrator app (key encrypted for this user).
                                                 No target option means --claude.
          status                                 Show what is installed and whether the server accepts the token.
        """;

    /// <summary>
    /// Matches the same four command words that Dispatch routes, ignoring case.
    /// </summary>
    public static bool IsSetupCommand(string word) =>
        word.Equals("setup", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("auth", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("synapse", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("status", StringComparison.OrdinalIgnoreCase);

    /// <summary>Runs one command. Writes for people to <paramref name="stdout"/> (or JSON with <c>--json</c>), and a message on <paramref name="stderr"/> if something went wrong.</summary>
    public static int Run(string[] args, SetupEnvironment env, TextReader stdin, TextWriter stdout, TextWriter stderr)
    {
        // An exception from any handler becomes exit code 1 here rather than an unhandled crash.
        try
        {
            return Dispatch(args, env, stdin, stdout, stderr);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Only the kind of failure is reported, never its message.
            stderr.WriteLine($"garrino-setup: failed ({e.GetType().Name}).");
            // The log line carries only the type name, the same as the stderr line.
            new SetupLog(env.LogFile, env.Clock).Error($"A command failed with {e.GetType().Name}.");
            return ExitFailed;
        }
    }

    /// <summary>Runs one command with UTF-8 streams without a byte-order mark, flushed even when the command ends abnormally (so a message written before a failure is not lost).</summary>
    public static int RunConsole(string[] args)
    {
        // false means no byte-order mark, so the first byte `auth header` writes is the JSON brace
        // itself.
        UTF8Encoding utf8 = new(false);
        using StreamReader stdin = new(Console.OpenStandardInput(), utf8);
        using StreamWriter stdout = new(Console.OpenStandardOutput(), utf8);
        using StreamWriter stderr = new(Console.OpenStandardError(), utf8) { AutoFlush = true };
        // stdout is buffered while stderr flushes on each write. The finally therefore flushes
        // stdout even when Run throws an OutOfMemoryException, which Run does not catch.
        try
        {
            return Run(args, SetupEnvironment.Default(), stdin, stdout, stderr);
        }
        finally
        {
            stdout.Flush();
        }
    }

    private static int Dispatch(string[] args, SetupEnvironment env, TextReader stdin, TextWriter stdout, TextWriter stderr)
    {
        List<string> words = args.ToList();
        // Missing words become empty strings, so an empty argument list falls through to Unknown
        // with the "no command given" message.
        string command = words.Count > 0 ? words[0].ToLowerInvariant() : "";
        string action = words.Count > 1 ? words[1].ToLowerInvariant() : "";
        // Options start at the third word. `status` has no action, so it takes its words from the
        // second word on instead (see below).
        List<string> options = words.Skip(2).ToList();

        // Help is "help" or "-h"/"--help" as the first word, or "-h"/"--help" as the second. For
        // example, `auth --help` prints usage and exits 0, but `auth set --help` reaches AuthSet
        // and fails as an unknown option.
        if (command is "--help" or "-h" or "help" || action is "--help" or "-h")
        {
            stdout.WriteLine(Usage);
            return ExitOk;
        }

        // Each case returns from every branch, so only a command other than these three reaches
        // the status test below.
        switch (command)
        {
            case "setup":
                return action switch
                {
                    "check" => SetupCheck(options, env, stdout, stderr),
                    "apply" => SetupOperations.Apply(options, env, stdout, stderr),
                    "verify" => SetupOperations.Verify(options, env, stdout, stderr),
                    "remove" => SetupOperations.Remove(options, env, stdout, stderr),
                    _ => Unknown(),
                };
            case "auth":
                return action switch
                {
                    "set" => AuthSet(options, env, stdin, stdout, stderr),
                    "header" => AuthHeader(options, env, stdout, stderr),
                    "clear" => AuthClear(options, env, stdout, stderr),
                    _ => Unknown(),
                };
            case "synapse":
                return action switch
                {
                    "detect" => SynapseCommands.Detect(options, env, stdout, stderr),
                    "import" => SynapseCommands.Import(options, env, stdout, stderr),
                    _ => Unknown(),
                };
        }

        if (command == "status")
        {
            // Here the second word counts as an option. For example, `status x` passes ["x"] to
            // Status.
            return SetupOperations.Status(words.Skip(1).ToList(), env, stdout, stderr);
        }

        return Unknown();

        int Unknown()
        {
            // Tells an empty command line apart from an unrecognised word before repeating the
            // usage text.
            stderr.WriteLine(words.Count == 0 ? "garrino-setup: no command given." : "garrino-setup: unknown command.");
            stderr.WriteLine(Usage);
            return ExitUsage;
        }
    }

    /// <summary>
    /// Any option other than the two flags stops the command before any check runs.
    /// </summary>
    private static int SetupCheck(List<string> options, SetupEnvironment env, TextWriter stdout, TextWriter stderr)
    {
        bool json = false;
        // --without-plugin makes this false, which PrerequisiteCheck.Run receives so that Claude
        // Code is not checked.
        bool claudeChecked = true;
        foreach (string option in options)
        {
            if (option.Equals("--json", StringComparison.OrdinalIgnoreCase))
            {
                json = true;
            }
            else if (option.Equals("--without-plugin", StringComparison.OrdinalIgnoreCase))
            {
                claudeChecked = false;
            }
            else
            {
                return UnknownOption("setup check", stderr);
            }
        }

        IReadOnlyList<CheckItem> items = PrerequisiteCheck.Run(env, claudeChecked);
        if (json)
        {
            // Writes an indented JSON array with lowercase keys. The status is the same label text
            // as the plain output, and a missing action is written as null.
            stdout.WriteLine(JsonSerializer.Serialize(
                items.Select(i => new { name = i.Name, status = Label(i.Status), message = i.Message, action = i.Action }),
                new JsonSerializerOptions { WriteIndented = true }));
        }
        else
        {
            foreach (CheckItem item in items)
            {
                WriteItem(stdout, item);
            }
        }

        // Only a Fail changes the exit code; warnings alone still give 0. Example: 5 items with 1
        // Warn and no Fail log "4 ok, 1 warning(s), 0 failure(s)." and return 0.
        int fails = items.Count(i => i.Status == CheckStatus.Fail);
        int warns = items.Count(i => i.Status == CheckStatus.Warn);
        SetupLog log = new(env.LogFile, env.Clock);
        log.Info($"setup check: {items.Count - fails - warns} ok, {warns} warning(s), {fails} failure(s).");
        // Each Warn or Fail item gets its own log line after the summary.
        foreach (CheckItem problem in items.Where(i => i.Status != CheckStatus.Ok))
        {
            log.Info($"setup check: {Label(problem.Status)} {problem.Name}: {problem.Message}");
        }

        return fails > 0 ? ExitFailed : ExitOk;
    }

    internal static void WriteItem(TextWriter stdout, CheckItem item)
    {
        // The label is left-aligned in four characters, so "OK" gets two padding spaces and every
        // name starts in the same column. The five-space indent of the action line lines up with
        // that column.
        stdout.WriteLine($"{Label(item.Status),-4} {item.Name}: {item.Message}");
        if (item.Action != null && item.Status != CheckStatus.Ok)
        {
            stdout.WriteLine($"     What to do: {item.Action}");
        }
    }

    /// <summary>
    /// Any status other than Ok or Warn is labelled FAIL.
    /// </summary>
    internal static string Label(CheckStatus status) => status switch
    {
        CheckStatus.Ok => "OK",
        CheckStatus.Warn => "WARN",
        _ => "FAIL",
    };

    /// <summary>
    /// Steps run in a fixed order: options, address, token input, token format, then either store
    /// directly or probe the server first. A rejected address therefore returns before any prompt
    /// appears.
    /// </summary>
    private static int AuthSet(List<string> options, SetupEnvironment env, TextReader stdin, TextWriter stdout, TextWriter stderr)
    {
        string? url = null;
        bool check = true;
        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].Equals("--no-check", StringComparison.OrdinalIgnoreCase))
            {
                check = false;
            }
            else if (options[i].Equals("--url", StringComparison.OrdinalIgnoreCase) && i + 1 < options.Count)
            {
                url = options[++i];
            }
            else
            {
                return UnknownOption("auth set", stderr);
            }
        }

        url ??= env.CatalogUrl;
        if (!IsAcceptableUrl(url))
        {
            stderr.WriteLine("garrino-setup: the catalog address must be an https address (http only for localhost).");
            return ExitUsage;
        }

        SetupLog log = new(env.LogFile, env.Clock);
        string? token = ReadToken(env, stdin, stderr);
        // A missing or malformed token returns exit code 2 before the TokenStore is created, so no
        // earlier token is touched.
        if (!TokenFormat.TryNormalize(token, out string normalized))
        {
            stderr.WriteLine(string.IsNullOrWhiteSpace(token)
                ? "garrino-setup: no token was given."
                : "garrino-setup: the token is not valid. It must be 64 hexadecimal characters.");
            log.Warn("auth set: no valid token was given.");
            return ExitBadToken;
        }

        TokenStore store = new(env.TokenFile);
        // --no-check stores the token without any request to the catalog.
        if (!check)
        {
            return Store(store, normalized, log, stdout, stderr, "Token stored (not checked with the server).", "auth set: token stored without a check.", ExitOk);
        }

        // The probe sends the normalized token, the same value that gets stored.
        ProbeResult probe = CatalogProbe.Run(env, url, normalized);
        switch (probe.Kind)
        {
            case ProbeKind.Ok:
                return Store(store, normalized, log, stdout, stderr, "Token accepted by the server and stored.", "auth set: token accepted by the server (HTTP 200) and stored.", ExitOk);
            // A refusal writes nothing, so an earlier stored token stays as it was. The exit code
            // is 3.
            case ProbeKind.Refused:
                stderr.WriteLine("The server refused the token: it is wrong, or it was changed. Ask the plugin owner for the current token. It was not stored; a token stored earlier was not changed.");
                log.Warn($"auth set: the server refused the token (HTTP {probe.HttpStatus}); nothing was stored.");
                return ExitRefused;
            default:
                // Not a refusal: the token is what was typed, but the server could not tell.
                return Store(store, normalized, log, stdout, stderr,
                    $"Warning: the token was stored but the server could not check it. {probe.Message}",
                    $"auth set: token stored, check not possible ({probe.Kind}).",
                    ExitUnchecked, warning: true);
        }
    }

    /// <summary>
    /// Only IO, access and cryptography errors from Save become exit 1 here; any other exception
    /// goes up to Run. The given exit code is returned only after a successful save.
    /// </summary>
    private static int Store(TokenStore store, string token, SetupLog log, TextWriter stdout, TextWriter stderr, string message, string logLine, int exit, bool warning = false)
    {
        try
        {
            store.Save(token);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            stderr.WriteLine($"garrino-setup: the token could not be stored ({e.GetType().Name}).");
            log.Error($"auth set: the token could not be stored ({e.GetType().Name}).");
            return ExitFailed;
        }

        (warning ? stderr : stdout).WriteLine(message);
        // A warning goes to stderr and logs at WARN level; otherwise the message goes to stdout
        // and logs at INFO level.
        if (warning)
        {
            log.Warn(logLine);
        }
        else
        {
            log.Info(logLine);
        }

        return exit;
    }

    /// <summary>Reads the token from the environment, else one line of standard input; hidden typing when the input is a console.</summary>
    private static string? ReadToken(SetupEnvironment env, TextReader stdin, TextWriter stderr)
    {
        string? fromEnvironment = env.GetVariable(SetupConstants.TokenEnvironmentVariable);
        // A blank or whitespace-only variable counts as absent, and input is read instead.
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            return fromEnvironment;
        }

        // On an interactive console the prompt goes to stderr, which keeps stdout for results, and
        // the typed line is not echoed.
        if (env.StdinIsInteractive)
        {
            stderr.Write("Paste your GARRINO Plugin token: ");
            // The prompt has no line ending, so it is flushed explicitly before waiting for a key.
            stderr.Flush();
            return env.ReadSecretLine();
        }

        // With redirected input, a single line is read. A null at end of input selects the "no
        // token was given" message when normalization fails.
        return stdin.ReadLine();
    }

    /// <summary>The catalog address must be https, or http only for a local machine.</summary>
    internal static bool IsAcceptableUrl(string url)
    {
        // A relative or malformed address is rejected.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        return uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    }

    /// <summary>Prints the authorization header the server expects, token and all, to standard output.</summary>
    private static int AuthHeader(List<string> options, SetupEnvironment env, TextWriter stdout, TextWriter stderr)
    {
        // Takes no options at all.
        if (options.Count > 0)
        {
            return UnknownOption("auth header", stderr);
        }

        TokenLoad stored = new TokenStore(env.TokenFile).Load();
        // When Load returns no token, its Reason text is what stderr shows.
        if (stored.Token == null)
        {
            stderr.WriteLine("garrino-setup: " + stored.Reason);
            return ExitFailed;
        }

        // The JSON is built by hand on one line ending in "\n" rather than the platform newline,
        // then flushed at once.
        stdout.Write("{\"Authorization\":\"Bearer " + stored.Token + "\"}\n");
        stdout.Flush();
        return ExitOk;
    }

    /// <summary>
    /// Deleting when no token file exists still reports success, as the message says. Only IO and
    /// access errors give exit code 1.
    /// </summary>
    private static int AuthClear(List<string> options, SetupEnvironment env, TextWriter stdout, TextWriter stderr)
    {
        if (options.Count > 0)
        {
            return UnknownOption("auth clear", stderr);
        }

        SetupLog log = new(env.LogFile, env.Clock);
        try
        {
            new TokenStore(env.TokenFile).Delete();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            stderr.WriteLine($"garrino-setup: the stored token could not be deleted ({e.GetType().Name}).");
            log.Error($"auth clear: the token could not be deleted ({e.GetType().Name}).");
            return ExitFailed;
        }

        stdout.WriteLine("The stored token was deleted (if there was one).");
        log.Info("auth clear: the stored token was deleted.");
        return ExitOk;
    }

    /// <summary>
    /// Shared with the other command classes, so every unknown option produces the same message,
    /// the usage text and exit code 64.
    /// </summary>
    internal static int UnknownOption(string command, TextWriter stderr)
    {
        stderr.WriteLine($"garrino-setup: unknown option for '{command}'.");
        stderr.WriteLine(Usage);
        return ExitUsage;
    }
}
