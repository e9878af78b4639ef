/*
 * Builds the MCP server options by reflecting over the tool class and binding each tool method to
 * one shared tools instance, then runs a server over a given transport until it stops or the token
 * cancels. A small logger factory sends log lines to standard error, filtered by a minimum level
 * and serialized through a lock on the shared writer.
 */
using System.Reflection;
using RenleVel.Service;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace RenleVel.Mcp;

/// <summary>Builds the MCP server: the tool list of <see cref="GarrinoTools"/> and the server info.</summary>
public static class McpHost
{
    public const string ServerName = "garrino";

    /// <summary>
    /// Drops any build metadata after '+' in the informational version, so "2.3.1+abc123" becomes
    /// "2.3.1"; without the attribute the version is "1.0.0".
    /// </summary>
    public static string Version
        => typeof(McpHost).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "1.0.0";

    /// <summary>
    /// Sent to clients as the server instructions, and repeats the rules given in the tool
    /// descriptions.
    /// </summary>
    public const string Instructions =
        "This server integrates the Sentinel GARRINO Licensing API into a software vendor's source code. " +
        "Start with start and follow the nextAction of every result. Rules: the service writes all " +
        "project files, so never write or edit project files yourself while a run is open; send the " +
        "plan with submit_plan. Only the vendor approves a plan, on a local review page the service " +
        "opens in the vendor's browser: never open, fetch or post to that page, and wait with " +
        "wait_for_decision. Never read, print or search the vendor code or any file under " +
        "garrino/vendor-code or any .hvc file.";

    public static McpServerOptions CreateOptions(GarrinoTools tools)
    {
        var options = new McpServerOptions
        {
            ServerInfo = new Implementation { Name = ServerName, Version = Version },
            ServerInstructions = Instructions,
            ToolCollection = new McpServerPrimitiveCollection<McpServerTool>()
        };

        // Only public instance methods carrying McpServerToolAttribute become tools, so private
        // helpers such as Guard and WithNotice are left out. Every tool is bound to the same tools
        // instance and shares its state, such as the one-time installer notice.
        foreach (var method in typeof(GarrinoTools).GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            if (method.GetCustomAttribute<McpServerToolAttribute>() != null)
                options.ToolCollection.Add(McpServerTool.Create(method, tools));
        }

        return options;
    }

    /// <summary>Runs the server over <paramref name="transport"/> until it closes or the process ends.</summary>
    public static async Task RunAsync(ModelContextProtocol.Protocol.ITransport transport, GarrinoTools tools,
        ILoggerFactory loggerFactory, CancellationToken ct)
    {
        // await using disposes the server once RunAsync returns or throws.
        await using var server = McpServer.Create(transport, CreateOptions(tools), loggerFactory);
        await server.RunAsync(ct).ConfigureAwait(false);
    }
}

/// <summary>Logs to standard error; standard output is the MCP transport.</summary>
internal sealed class StderrLoggerFactory : ILoggerFactory
{
    private readonly TextWriter _writer;
    private readonly LogLevel _minimum;

    public StderrLoggerFactory(TextWriter? writer = null, LogLevel minimum = LogLevel.Warning)
    {
        _writer = writer ?? Console.Error;
        _minimum = minimum;
    }

    /// <summary>
    /// Providers are ignored; every logger writes to the one writer.
    /// </summary>
    public void AddProvider(ILoggerProvider provider) { }

    public ILogger CreateLogger(string categoryName) => new StderrLogger(_writer, categoryName, _minimum);

    public void Dispose() { }

    private sealed class StderrLogger : ILogger
    {
        private readonly TextWriter _writer;
        private readonly string _category;
        private readonly LogLevel _minimum;

        public StderrLogger(TextWriter writer, string category, LogLevel minimum)
        {
            _writer = writer;
            _category = category;
            _minimum = minimum;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// LogLevel.None never logs; with the default minimum of Warning, Information and Debug
        /// messages are dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= _minimum;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // Loggers share one writer, so the lock keeps concurrent messages from interleaving
            // and keeps an exception's text right after its message.
            lock (_writer)
            {
                _writer.WriteLine($"garrino-mcp [{logLevel}] {_category}: {formatter(state, exception)}");
                if (exception != null) _writer.WriteLine(exception.ToString());
            }
        }
    }
}
