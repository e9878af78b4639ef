using RenleVel.Service;

namespace RenleVel.Mcp;

/// <summary>
/// Reads the server options from the environment. Extracted so tests can
/// exercise the exact same code the host uses at start-up.
/// </summary>
public static class HostSettings
{
    public const string RunsRoot = "LDKA_RUNS_ROOT";

    public const string BackupRoot = "LDKA_BACKUP_ROOT";

    public const string MaxCallSeconds = "LDKA_MAX_CALL_SECONDS";

    /// <summary>
    /// Takes the reader as a delegate so tests can supply values without the process environment.
    /// For LDKA_MAX_CALL_SECONDS, "90" gives 90 seconds, while an unset variable, "0", "-5" or
    /// "abc" give four minutes.
    /// </summary>
    public static (ServiceOptions Options, ToolLimits Limits) Create(Func<string, string?> read)
    {
        // DecisionTimeout stays four minutes whatever LDKA_MAX_CALL_SECONDS holds.
        var options = new ServiceOptions
        {
            RunsRoot = EnvironmentValue.Clean(read(RunsRoot)),
            BackupRoot = EnvironmentValue.Clean(read(BackupRoot)),
            DecisionTimeout = TimeSpan.FromMinutes(4)
        };

        // A positive number of seconds from the environment, else four minutes.
        var limits = new ToolLimits
        {
            MaxCall = int.TryParse(EnvironmentValue.Clean(read(MaxCallSeconds)), out var seconds) && seconds > 0
                ? TimeSpan.FromSeconds(seconds)
                : TimeSpan.FromMinutes(4)
        };

        return (options, limits);
    }

    public static (ServiceOptions Options, ToolLimits Limits) FromEnvironment()
    {
        return Create(Environment.GetEnvironmentVariable);
    }
}
