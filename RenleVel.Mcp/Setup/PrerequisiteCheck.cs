/*
 * Runs read-only prerequisite checks and returns one list of status items: 64-bit Windows, the
 * claude command, the git command, then the Sentinel GARRINO install and its vendor-code folder.
 * Each command check first finds the tool with FindOnPath over env.Tools. It then runs it with
 * "--version" through env.ProcessRunner, using the temp folder as working directory and a shared
 * timeout, and parses the output. The Sentinel check reads the registry, falls back to the default
 * folder, and from the folder it finds counts files under VendorCodes.
 */
using System.Text.RegularExpressions;

namespace RenleVel.Mcp.Setup;

/// <summary>
/// Action is the suggested next step; in this file Ok items never carry one.
/// </summary>
internal sealed record CheckItem(string Name, CheckStatus Status, string Message, string? Action = null);

/// <summary>
/// Reports on the prerequisites. Changes nothing. Every check gives an item with an Ok, Warn or Fail status.
/// </summary>
internal static partial class PrerequisiteCheck
{
    private const string DemoNote =
        "You can still try the plugin with the demo vendor code if your installation has DEMOMA. For a real integration"
        + " you need your own vendor-code file there.";

    /// <summary>
    /// Items come in a fixed order: windows, claude (skipped when includeClaude is false), git,
    /// then the Sentinel items. The Sentinel part adds one Fail item when no install folder is
    /// found, otherwise two items.
    /// </summary>
    public static IReadOnlyList<CheckItem> Run(SetupEnvironment env, bool includeClaude = true)
    {
        var items = new List<CheckItem>();
        items.Add(CheckWindows(env));
        if (includeClaude) items.Add(CheckClaude(env));
        items.Add(CheckGit(env));
        items.AddRange(CheckSentinel(env));
        return items;
    }

    private static CheckItem CheckWindows(SetupEnvironment env)
    {
        if (!env.Is64BitOs())
        {
            return new CheckItem("windows", CheckStatus.Fail, "This is not 64-bit Windows.", "Stop. The plugin needs 64-bit Windows.");
        }
        return new CheckItem("windows", CheckStatus.Ok, "64-bit Windows.");
    }

    private static CheckItem CheckClaude(SetupEnvironment env)
    {
        string? claude = FindOnPath(env, "claude", ".exe", ".cmd");
        if (claude is null)
        {
            return new CheckItem(
                "claude", CheckStatus.Fail, "The claude command was not found.",
                "You may use only the desktop app. Adding a marketplace is not documented there, so install the Claude Code"
                + " command line as described at https://code.claude.com/docs/en/setup, open a new PowerShell window and run:"
                + " claude --version. (The VS Code extension has a Marketplaces tab as another way.)");
        }

        var result = env.ProcessRunner.Run(
            claude, ["--version"], Path.GetTempPath(), SetupConstants.ProcessTimeout);
        // A non-zero exit or unparseable output gives null, which becomes a Warn rather than a
        // Fail. Standard output is tried before standard error.
        Version? version = result.ExitCode == 0 ? (ParseVersion(result.StdOut) ?? ParseVersion(result.StdErr)) : null;

        if (version is null)
        {
            return new CheckItem(
                "claude", CheckStatus.Warn, $"The claude command was found ({claude}) but its version could not be read.",
                $"Run: claude --version. It must show {SetupConstants.MinClaudeVersion} or later.");
        }

        // Version compares component by component as numbers, so 2.10.0 counts as newer than
        // 2.9.5.
        return version < SetupConstants.MinClaudeVersion
            ? new CheckItem(
                "claude", CheckStatus.Fail, $"Claude Code {version} is too old: {SetupConstants.MinClaudeVersion} or later is needed.",
                "Update Claude Code. The plugin's fail-closed hooks (onFailure: block) need 2.1.295 or later.")
            : new CheckItem("claude", CheckStatus.Ok, $"Claude Code {version} ({claude}).");
    }

    private static CheckItem CheckGit(SetupEnvironment env)
    {
        string? git = FindOnPath(env, "git", ".exe", ".cmd");
        if (git is null)
        {
            return new CheckItem(
                "git", CheckStatus.Fail, "The git command was not found.",
                "Install Git for Windows (winget install --id Git.Git -e), then open a new PowerShell window. Git is needed"
                + " for the install and for the plugin's commit safety method.");
        }

        var result = env.ProcessRunner.Run(git, ["--version"], Path.GetTempPath(), SetupConstants.ProcessTimeout);
        // Only the first line of standard output is reported; an empty output or a non-zero exit
        // leads to the Warn branch.
        string? line = result.ExitCode == 0 ? FirstLine(result.StdOut) : null;

        return line is not null
            ? new CheckItem("git", CheckStatus.Ok, $"{line} ({git}).")
            : new CheckItem("git", CheckStatus.Warn, $"The git command was found ({git}) but its version could not be read.", "Run: git --version");
    }

    private static IEnumerable<CheckItem> CheckSentinel(SetupEnvironment env)
    {
        SentinelInstall? registry = env.Registry.Read();
        // The registry's install folder wins over the default folder. When the registry read
        // returns null, only the default folder is tried.
        string? root = FirstExistingFolder(registry?.ClientInstallDir, env.SentinelDefaultDir);

        if (root is null)
        {
            yield return new CheckItem(
                "sentinel-garrino", CheckStatus.Fail, "Sentinel GARRINO was not found (not in the registry and not in its default folder).",
                "Install Sentinel GARRINO 10.4 first.");
            yield break;
        }

        // Registry can be null here when the folder came from the default path. The null check
        // makes version null in that case before InstallVersion is used.
        string? version = string.IsNullOrWhiteSpace(registry?.InstallVersion) ? null : registry.InstallVersion.Trim();
        if (version is null)
        {
            yield return new CheckItem("sentinel-garrino", CheckStatus.Warn, $"Sentinel GARRINO was found ({root}) but its version is not known.",
                "The plugin targets Sentinel GARRINO 10.4. Other versions are not supported yet.");
        }
        else if (!Version104().IsMatch(version))
        {
            yield return new CheckItem("sentinel-garrino", CheckStatus.Warn, $"Sentinel GARRINO {version} ({root}).",
                "The plugin targets Sentinel GARRINO 10.4. Other versions are not supported yet.");
        }
        else
        {
            yield return new CheckItem("sentinel-garrino", CheckStatus.Ok, $"Sentinel GARRINO {version} ({root}).");
        }

        // A null count (read error) and a zero count both give a Warn with the demo note; only a
        // positive count is Ok.
        int? count = CountVendorCodeFiles(Path.Combine(root, "VendorCodes"));
        yield return count is null
            ? new CheckItem("vendor-codes", CheckStatus.Warn, "The vendor-code folder of Sentinel GARRINO could not be read.", DemoNote)
            : count == 0
                ? new CheckItem("vendor-codes", CheckStatus.Warn, $"The vendor-code folder of Sentinel GARRINO has no files.", DemoNote)
                : new CheckItem("vendor-codes", CheckStatus.Ok, $"The vendor-code folder of Sentinel GARRINO has {count} file(s).");
    }

    private static int? CountVendorCodeFiles(string folder)
    {
        try
        {
            // A missing folder counts as 0, so it reports "no files" rather than "could not be
            // read". Only top-level files are counted.
            return Directory.Exists(folder) ? Directory.EnumerateFiles(folder).Count() : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? FirstExistingFolder(params string?[] candidates)
    {
        foreach (string? candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            // Quotes around a registry value are removed before the existence test. Trailing
            // separators are cut only from the returned path, so "C:\X\" comes back as C:\X.
            string trimmed = candidate.Trim().Trim('"');
            if (Directory.Exists(trimmed)) return trimmed.TrimEnd('\\', '/');
        }
        return null;
    }

    /// <summary>First existing <c>name.ext</c> over the tool PATH folders, extensions in the given order.</summary>
    internal static string? FindOnPath(SetupEnvironment env, string name, params string[] extensions)
    {
        foreach (string folder in env.Tools.PathFolders)
        {
            // All extensions are tried in one folder before the next folder, so an earlier folder
            // wins even with a later extension. Outside Windows the bare name is also tried, last.
            foreach (string ext in OperatingSystem.IsWindows() ? extensions : [.. extensions, ""])
            {
                string candidate = Path.Combine(folder, name + ext);
                if (env.Tools.FileExists(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>The first "x.y.z" in the text of a "--version" output; null when not there.</summary>
    internal static Version? ParseVersion(string? text)
    {
        // The match is not anchored, so "git version 2.45.1.windows.1" gives 2.45.1. The 1–6 digit
        // limit keeps int.Parse within int range.
        Match m = ThreePartVersion().Match(text ?? "");
        return m.Success
            ? new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value))
            : null;
    }

    private static string? FirstLine(string text)
    {
        // Trim also drops the "\r" left by CRLF line endings.
        string? line = text.Split('\n', 2)[0].Trim();
        return line.Length == 0 ? null : line;
    }

    [GeneratedRegex(@"(\d{1,6})\.(\d{1,6})\.(\d{1,6})")]
    private static partial Regex ThreePartVersion();

    /// <summary>
    /// Accepts "10.4" and "10.4.x" but not "10.40", because the 4 must be followed by a dot or the
    /// end.
    /// </summary>
    [GeneratedRegex(@"^10\.4(\.|$)")]
    private static partial Regex Version104();
}
