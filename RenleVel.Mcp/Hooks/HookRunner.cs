using System.Text;
using RenleVel.Service;

namespace RenleVel.Mcp.Hooks;

/// <summary>
/// Runs one hook handler: read the payload from stdin, decide, and write the answer Claude
/// Code reads back. A handler that cannot work out a path or a state allows the action rather
/// than guessing at a block that then sits in front of every edit.
/// </summary>
internal static class HookRunner
{
    public const string RunsRootVariable = "LDKA_RUNS_ROOT";

    public static int Run(string[] args, TextReader stdin, TextWriter stdout, TextWriter stderr, string? runsRoot = null)
    {
        // The argument is used first; the environment variable is read only when that comes back
        // null.
        runsRoot = EnvironmentValue.Clean(runsRoot) ?? EnvironmentValue.Read(RunsRootVariable);
        // The hook name is the second argument; a missing one becomes empty and is reported as
        // unknown.
        string name = args.Length > 1 ? args[1].Trim().ToLowerInvariant() : "";
        try
        {
            if (Array.IndexOf(HookDecisions.Names, name) < 0)
            {
                stderr.WriteLine(
                    $"garrino-mcp hook: unknown hook '{name}' (known: {string.Join(", ", HookDecisions.Names)}). Allowed.");
                return 0;
            }

            string payload = stdin.ReadToEnd();
            HookInput? input;
            string? answer;
            try
            {
                input = HookInput.Parse(payload);
            }
            catch (System.Text.Json.JsonException ex)
            {
                stderr.WriteLine($"garrino-mcp hook {name}: the input is not usable ({ex.Message}). Allowed.");
                return 0;
            }

            answer = HookDecisions.Decide(name, input, runsRoot).ToJson();
            // A decision with nothing to say writes nothing to stdout.
            if (answer is not null)
            {
                stdout.Write(answer);
                stdout.Flush();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            stderr.WriteLine($"garrino-mcp hook {name}: failed ({ex.GetType().Name}: {ex.Message}). Allowed.");
        }

        // Every path returns 0, so a failure is only reported on stderr and never blocks the
        // action.
        return 0;
    }

    /// <summary>Opens this process' console as the streams a hook talks on, then decides.</summary>
    public static int RunConsole(string[] args)
    {
        // Without a byte-order mark, since one on stdout would sit in front of the JSON answer.
        UTF8Encoding encoding = new(encoderShouldEmitUTF8Identifier: false);
        using StreamReader input = new(Console.OpenStandardInput(), encoding);
        using StreamWriter output = new(Console.OpenStandardOutput(), encoding);
        using StreamWriter error = new(Console.OpenStandardError(), encoding) { AutoFlush = true };
        // Only stderr flushes itself; Run flushes stdout after writing the answer.
        return Run(args, input, output, error);
    }
}
