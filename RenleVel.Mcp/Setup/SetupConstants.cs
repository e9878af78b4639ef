namespace RenleVel.Mcp.Setup;

/// <summary>Fixed values shared by the setup commands and their tests.</summary>
internal static class SetupConstants
{
    /// <summary>The marketplace name, and the key under Claude Code's <c>extraKnownMarketplaces</c>.</summary>
    public const string MarketplaceName = "norvevo-garrino";

    /// <summary>The plugin's name in its own manifest; Claude Code scopes it as <c>garrino@norvevo-garrino</c>.</summary>
    public const string PluginName = "garrino";

    /// <summary>The plugin's identity as Claude Code sees it: the plugin and the marketplace that carries it.</summary>
    public const string PluginId = PluginName + "@" + MarketplaceName;

    /// <summary>Default catalog address.</summary>
    public const string DefaultCatalogUrl = "https://market.garrino-integrator.example/marketplace.json";

    public const string PageUrl = "https://garrino-integrator.example";

    public const string TokenEnvironmentVariable = "GARRINO_SETUP_TOKEN";

    /// <summary>
    /// Both HelperPath and DefaultHelperPath are built from this name. Its file version resource is
    /// what HelperVersionCheck reads.
    /// </summary>
    public const string HelperFileName = "garrino-setup.exe";

    /// <summary>The name of the folder that holds the vendor code files.</summary>
    public const string VendorCodesFolderName = "VendorCodes";

    /// <summary>The oldest Claude Code version the setup accepts.</summary>
    public static readonly Version MinClaudeVersion = new(2, 1, 295);

    /// <summary>Time allowed for each process the setup runs (<c>claude</c>, <c>git</c>, the executable's version line).</summary>
    public static readonly TimeSpan ProcessTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Time allowed for the token check's request.</summary>
    public static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(10);
}

/// <summary>What Sentinel's own registry values say about a machine's installation.</summary>
/// <param name="ClientInstallDir">The <c>ClientInstallDir</c> value in <c>HKLM\SOFTWARE\Aladdin Knowledge Systems\HASP SRM Install</c>, or <see langword="null"/> when it is absent.</param>
/// <param name="InstallVersion">The <c>InstallVersion</c> value, or <see langword="null"/> when it is absent.</param>
internal sealed record SentinelInstall(string? ClientInstallDir, string? InstallVersion);

/// <summary>Reads Sentinel's registry values from the local machine.</summary>
internal sealed class SystemSentinelRegistry : ISentinelRegistry
{
    /// <summary>Reads the two values from the 32-bit registry view; a missing key, value or permission is <see langword="null"/>, never an exception.</summary>
    public SentinelInstall? Read()
    {
        // Only these four exception types are turned into null; any other propagates.
        try
        {
            using Microsoft.Win32.RegistryKey? root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            using Microsoft.Win32.RegistryKey? key = root.OpenSubKey(@"SOFTWARE\Aladdin Knowledge Systems\HASP SRM Install");
            if (key == null)
            {
                // A missing key gives null instead of a record of two nulls, and callers read it
                // with ?.
                return null;
            }

            // ToString gives a non-string registry value, such as a DWORD, as text.
            return new SentinelInstall(
                key.GetValue("ClientInstallDir")?.ToString(),
                key.GetValue("InstallVersion")?.ToString());
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            return null;
        }
    }
}

/// <summary>
/// Everything a setup command may look at outside itself, gathered in one place so the tests can
/// point all of it at a throw-away location. <see cref="Default"/> points at the real places.
/// </summary>
/// <remarks>
/// The helper keeps its token and its log in <c>%LOCALAPPDATA%\GARRINO Plugin</c>.
/// </remarks>
internal sealed class SetupEnvironment
{
    public required string InstallDir { get; init; }

    public required string DataDir { get; init; }

    public required string ClaudeDir { get; init; }

    public string AppSettingsFile { get; init; } = RenleVel.Core.Settings.AppSettings.DefaultPath;

    public required string VsCodeSettingsFile { get; init; }

    public string CatalogUrl { get; init; } = SetupConstants.DefaultCatalogUrl;

    public required RenleVel.Core.Building.IProcessRunner ProcessRunner { get; init; }

    public required ISentinelRegistry Registry { get; init; }

    public required RenleVel.Core.Building.IToolEnvironment Tools { get; init; }

    /// <summary>
    /// False unless set. Default sets it only when input is not redirected, so piped input is never
    /// prompted.
    /// </summary>
    public bool StdinIsInteractive { get; init; }

    /// <summary>Creates the HTTP message handler for a request.</summary>
    public Func<System.Net.Http.HttpMessageHandler> HttpHandlerFactory { get; init; } = CreateHttpHandler;

    /// <summary>
    /// CatalogProbe reports the expiry of this timeout as a Network result with no status.
    /// </summary>
    public TimeSpan HttpTimeout { get; init; } = SetupConstants.HttpTimeout;

    /// <summary>Sentinel's default installation folder: <c>%ProgramFiles(x86)%\Thales\Sentinel GARRINO</c>.</summary>
    public string SentinelDefaultDir { get; init; } = DefaultSentinelDir();

    /// <summary>Whether this machine runs a 64-bit operating system; injected for the tests.</summary>
    public Func<bool> Is64BitOs { get; init; } = () => System.Environment.Is64BitOperatingSystem;

    /// <summary>Now; injected so the log lines a test reads are the same each time.</summary>
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.Now;

    /// <summary>Reads one line without echoing it, for the token. <see cref="Default"/> supplies the real console behaviour.</summary>
    /// <returns><see langword="null"/> when the input has ended.</returns>
    public Func<string?> ReadSecretLine { get; init; } = static () => null;

    /// <summary>Checks the signature of an executable file; injected so a test checks a test file instead of having to forge a signature.</summary>
    public Func<string, string, SignatureResult> SignatureChecker { get; init; } = SignatureCheck.Check;

    /// <summary>The signer name an installed plugin's executable is expected to have.</summary>
    public string ExpectedPublisher { get; init; } = SignatureCheck.ExpectedPublisher();

    /// <summary>The proxy an HTTP request to an address should go through, or <see langword="null"/> for a direct connection; injected for the tests.</summary>
    public Func<Uri, Uri?> ProxyResolver { get; init; } = uri => System.Net.Http.HttpClient.DefaultProxy.GetProxy(uri);

    /// <summary>
    /// Follows InstallDir, while DefaultHelperPath is always the default folder.
    /// </summary>
    public string HelperPath => Path.Combine(InstallDir, SetupConstants.HelperFileName);

    /// <summary>Where the helper's token lives.</summary>
    public string TokenFile => Path.Combine(DataDir, "token.bin");

    public string LogFile => Path.Combine(DataDir, "setup.log");

    public string ClaudeSettingsFile => Path.Combine(ClaudeDir, "settings.json");

    public string? GetVariable(string name) => Tools.GetEnvironmentVariable(name);

    public static SetupEnvironment Default()
    {
        // DoNotVerify yields the path even when the folder does not exist yet, instead of an empty
        // string.
        string local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.DoNotVerify);
        // Anything not set here keeps its property default, including CatalogUrl, HttpTimeout, the
        // handler factory and the clock.
        return new SetupEnvironment
        {
            InstallDir = Path.Combine(local, "Programs", "GARRINO Plugin"),
            DataDir = Path.Combine(local, "GARRINO Plugin"),
            ClaudeDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".claude"),
            VsCodeSettingsFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData, System.Environment.SpecialFolderOption.DoNotVerify), "Code", "User", "settings.json"),
            ProcessRunner = new RenleVel.Core.Building.ProcessRunner(),
            Registry = new SystemSentinelRegistry(),
            Tools = new RenleVel.Core.Building.SystemToolEnvironment(),
            StdinIsInteractive = !Console.IsInputRedirected,
            ReadSecretLine = ReadHiddenLine,
        };
    }

    /// <summary>The helper's path in the default installation folder.</summary>
    public static string DefaultHelperPath() => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Programs", "GARRINO Plugin", SetupConstants.HelperFileName);

    /// <summary>Sentinel's default folder under Program Files (x86).</summary>
    private static string DefaultSentinelDir()
    {
        string programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);
        // GetFolderPath returns an empty string when the folder is unknown, hence the literal
        // fallback.
        return Path.Combine(string.IsNullOrEmpty(programFiles) ? @"C:\Program Files (x86)" : programFiles, "Thales", "Sentinel GARRINO");
    }

    /// <summary>A handler without automatic redirects that uses the default proxy with the user's credentials.</summary>
    private static System.Net.Http.HttpMessageHandler CreateHttpHandler()
        => new System.Net.Http.SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = true,
            DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials,
        };

    /// <summary>Reads one line from the console without echoing it; Backspace edits, Enter ends, any other control key is dropped.</summary>
    private static string? ReadHiddenLine()
    {
        System.Text.StringBuilder builder = new();
        while (true)
        {
            // Intercept true keeps the key from being echoed.
            ConsoleKeyInfo key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter)
            {
                // The line break the hidden Enter did not print goes to standard error, not
                // standard output.
                Console.Error.WriteLine();
                return builder.ToString();
            }

            if (key.Key == ConsoleKey.Backspace)
            {
                // A Backspace on empty input does nothing.
                if (builder.Length > 0)
                {
                    builder.Length--;
                }
            }
            else if (!char.IsControl(key.KeyChar))
            {
                // Control keys such as Tab and Escape are dropped instead of becoming part of the
                // token.
                builder.Append(key.KeyChar);
            }
        }
    }
}

/// <summary>
/// Writes the helper's outcome log (<c>setup.log</c>, next to <c>token.bin</c>).
/// </summary>
internal sealed partial class SetupLog
{
    private static readonly object Gate = new();
    private readonly string _file;
    private readonly Func<DateTimeOffset> _clock;

    public SetupLog(string file, Func<DateTimeOffset> clock)
    {
        _file = file;
        _clock = clock;
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message) => Write("ERROR", message);

    /// <summary>Replaces anything that looks like a token value with a placeholder.</summary>
    public static string Scrub(string text) => TokenShaped().Replace(text ?? "", "[removed]");

    /// <summary>
    /// Matches any run of exactly 64 hex digits, so a 70-digit run has its first 64 replaced and 6
    /// left. Any other 64-digit hex value in a message is scrubbed too.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("[0-9a-fA-F]{64}")]
    private static partial System.Text.RegularExpressions.Regex TokenShaped();
}
