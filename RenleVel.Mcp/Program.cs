using RenleVel.Mcp;
using RenleVel.Mcp.Hooks;
using RenleVel.Mcp.Setup;
using RenleVel.Service;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using System.Text.Json;

// The assistant client starts this program as its MCP server.
//
// Standard output stays free for the MCP protocol. Console.Out is moved
// to standard error before the server starts, so a stray Console.WriteLine
// cannot corrupt the wire.

// The hook path runs BEFORE the console is moved to standard error:
// a hook prints its decision on standard output.
if (args.Length > 0 && string.Equals(args[0], "hook", StringComparison.OrdinalIgnoreCase))
{
    return HookRunner.RunConsole(args);
}

// The minimum helper version goes to standard output as one line, so
// this also runs BEFORE the console is moved to standard error.
if (args.Length == 1 && args[0] == "--min-helper-version")
{
    Console.Out.WriteLine(HelperVersionCheck.RunningMinimumText());
    return 0;
}

// Setup commands write to Console.Out as well. Like hook mode they run
// BEFORE the console is moved to standard error and before the MCP host starts.
if (args.Length > 0 && SetupCommands.IsSetupCommand(args[0]))
{
    return SetupCommands.RunConsole(args);
}

// "--version" and "-v" print the version on standard error and exit
// before the MCP host starts.
if (args.Length > 0 && (args[0] == "--version" || args[0] == "-v"))
{
    Console.Error.WriteLine("garrino-mcp " + McpHost.Version);
    return 0;
}

// Console Out is redirected now so any stray write lands on standard error.
Console.SetOut(Console.Error);

var logs = new StderrLoggerFactory(null, LogLevel.Warning);
var log = logs.CreateLogger("garrino-mcp");

// The options, and the per-tool time limits resolved from the environment.
// Both go through HostSettings.Create so tests exercise the same code.
var (options, limits) = HostSettings.FromEnvironment();

// The service is disposed only when the program returns, after the server has stopped.
using var service = new IntegrationService(options);

Console.Error.WriteLine($"garrino-mcp {McpHost.Version} started. Runs folder: {options.RunsRoot ?? "(default)"}; backup folder: {options.BackupRoot ?? "(from the settings)"}; " +
    $"review opener: {(EnvironmentValue.Read("LDKA_REVIEW_OPENER") != null ? "command from LDKA_REVIEW_OPENER" : "default browser")}.");

// One line on standard error when the installed helper does not match this
// server. The notice never blocks a tool; it is also handed to the tools.
var helperNotice = HelperVersionCheck.NoticeForRunningServer();
if (helperNotice is not null)
{
    Console.Error.WriteLine("garrino-mcp: " + helperNotice + " The first tool result carries this notice.");
}

var tools = new GarrinoTools(service, limits, log, helperNotice);
var serverOptions = McpHost.CreateOptions(tools);

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Setting Cancel keeps the process alive after Ctrl+C. The server then stops through the
    // token, and the using blocks still dispose the transport, server and service.
    e.Cancel = true;
    stop.Cancel();
};

try
{
    // The server and transport are disposed, in reverse order, when the try block ends. That
    // happens before the service is disposed.
    await using var transport = new StdioServerTransport(serverOptions, logs);
    await using var mcp = McpServer.Create(transport, serverOptions, logs);
    await mcp.RunAsync(stop.Token);
    return 0;
}
catch (OperationCanceledException)
{
    // Cancellation from Ctrl+C is a normal stop, so it exits with 0.
    return 0;
}
catch (Exception ex) when (ex is not OutOfMemoryException)
{
    // The filter leaves out OutOfMemoryException, so that is neither logged nor turned into exit
    // code 1.
    log.LogError(ex, "The server stopped with an error.");
    return 1;
}
