using RenleVel.Core.Ai;
using RenleVel.Core.Settings;

namespace RenleVel.Core.Building;

/// <summary>What the filesystem and PATH look like, indirected through so the lookups are easy to test without installing anything.</summary>
public interface IToolEnvironment
{
    bool FileExists(string path);
    string? GetEnvironmentVariable(string name);

    /// <summary>PATH split into its folders, with empties and quoting tidied away.</summary>
    IReadOnlyList<string> PathFolders { get; }
}

public sealed class SystemToolEnvironment : IToolEnvironment
{
    public bool FileExists(string path) => File.Exists(path);
    public string? GetEnvironmentVariable(string name) => Environment.GetEnvironmentVariable(name);

    /// <summary>
    /// For example, a PATH entry of "C:\Tools" with its quotes becomes C:\Tools.
    /// </summary>
    public IReadOnlyList<string> PathFolders =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(p => p.Trim('"')).ToList();
}

/// <summary>
/// One way of spelling "python" - the interpreter itself, with whatever leading arguments it needs.
/// "py" is the usual thing; a plain "python.exe" is also accepted when that is what is on the machine.
/// </summary>
public sealed record PythonCommand(string Exe, IReadOnlyList<string> PrefixArguments)
{
    /// <summary>e.g. "py -3" - what to show before action and what to hand to a CreateProcess command line.</summary>
    public string Display => PrefixArguments.Count == 0 ? Exe : Exe + " " + string.Join(' ', PrefixArguments);
}

/// <summary>
/// Finding the toolchain wherever it lives on this machine: the configured path, well-known locations
/// (vswhere etc.) and PATH. Returning null is a legitimate answer - it means those tests should be
/// skipped, not that the workspace is broken.
/// </summary>
public sealed class ToolLocator(AppSettings? settings, IProcessRunner? runner = null, IToolEnvironment? environment = null)
{
    /// <summary>
    /// Production uses the real process runner and environment. Tests pass in fakes.
    /// </summary>
    private readonly IProcessRunner _runner = runner ?? new ProcessRunner();
    private readonly IToolEnvironment _env = environment ?? new SystemToolEnvironment();

    /// <summary>The configured JAVA_HOME, if any.</summary>
    public string ConfiguredJavaHome => settings?.JavaHome?.Trim().Trim('"') ?? "";

    /// <summary>
    /// This order decides precedence: for the same name in one folder, .exe is chosen over .cmd.
    /// </summary>
    private static readonly string[] PathExtensions = [".exe", ".cmd", ".bat", ".com"];

    // Where Visual Studio keeps MSBuild per product year and edition (vswhere is the better way to find it, this is the fallback when vswhere is missing too).
    private static readonly string[] VisualStudioVersions = ["18", "2022", "2019", "2017"];
    private static readonly string[] VisualStudioEditions = ["BuildTools", "Community", "Professional", "Enterprise"];

    public string? FindMsBuild()
    {
        var configured = Configured(settings?.MsbuildPath);
        if (configured is not null)
        {
            // The configured value is tried first as the exe itself, then as the folder holding
            // it.
            if (_env.FileExists(configured))
                return configured;
            // A folder was entered instead of the exe - which is what people do reaching for "the msbuild folder".
            var inside = Path.Combine(configured, "MSBuild.exe");
            if (_env.FileExists(inside))
                return inside;
        }

        // If these variables are unset, the usual default folders are used.
        var programFilesX86 = _env.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)";
        var programFiles = _env.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";

        var vswhere = Path.Combine(programFilesX86, "Microsoft Visual Studio", "Installer", "vswhere.exe");
        if (_env.FileExists(vswhere))
        {
            // Every line of output is checked against the filesystem before it is returned.
            // TrimEntries also strips the \r of CRLF output.
            var result = _runner.Run(vswhere, ["-latest", "-products", "*", "-requires", "Microsoft.Component.MSBuild",
                "-find", @"MSBuild\**\Bin\MSBuild.exe"], Path.GetDirectoryName(vswhere)!, TimeSpan.FromSeconds(30));
            // A nonzero exit, which includes a timeout or a failed start reported as -1, falls
            // through to the fixed locations.
            if (result.ExitCode == 0)
                foreach (var line in result.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    if (line.EndsWith("MSBuild.exe", StringComparison.OrdinalIgnoreCase) && _env.FileExists(line))
                        return line;
        }

        // Distinct keeps a folder from being probed twice when both variables point to the same
        // place.
        foreach (var root in new[] { programFilesX86, programFiles }.Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var version in VisualStudioVersions)
                foreach (var edition in VisualStudioEditions)
                {
                    // Probes run version by version in array order, then edition by edition, and
                    // the first hit wins.
                    var candidate = Path.Combine(root, "Microsoft Visual Studio", version, edition, "MSBuild", "Current", "Bin", "MSBuild.exe");
                    if (_env.FileExists(candidate))
                        return candidate;
                }
        return null;
    }

    public string? FindDotnet()
        => FindOnPath("dotnet") ?? Fallback(Path.Combine(_env.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files", "dotnet", "dotnet.exe"));

    public string? FindMaven(params string?[] projectFolders)
    {
        var configured = Configured(settings?.MavenPath);
        // Unlike MSBuild, a configured Maven path is accepted only as a file, never as a folder.
        if (configured is not null && _env.FileExists(configured))
            return configured;
        // A wrapper in the project is the better answer than whatever Maven happens to be on PATH, so it goes first.
        foreach (var folder in projectFolders.Where(f => !string.IsNullOrEmpty(f)))
        {
            var wrapper = Path.Combine(folder!, "mvnw.cmd");
            if (_env.FileExists(wrapper))
                return wrapper;
        }
        return FindOnPath("mvn");
    }

    /// <summary>
    /// Here a project's wrapper is checked before the configured path, which is the reverse of
    /// FindMaven.
    /// </summary>
    public string? FindGradle(params string?[] projectFolders)
    {
        foreach (var folder in projectFolders.Where(f => !string.IsNullOrEmpty(f)))
        {
            var wrapper = Path.Combine(folder!, "gradlew.bat");
            if (_env.FileExists(wrapper))
                return wrapper;
        }
        var configured = Configured(settings?.GradlePath);
        if (configured is not null && _env.FileExists(configured))
            return configured;
        return FindOnPath("gradle");
    }

    /// <summary>
    /// The GARRINO keeps its own JDK under the install root's VendorTools\VendorSuite\java\bin, so that is
    /// preferred over whatever Java is on PATH when none was configured or found on JAVA_HOME.
    /// </summary>
    public string? FindJavac(string? garrinoRoot) => FindJavaTool("javac", garrinoRoot);
    public string? FindJava(string? garrinoRoot) => FindJavaTool("java", garrinoRoot);

    private string? FindJavaTool(string tool, string? garrinoRoot)
    {
        var exe = tool + ".exe";
        // The configured JAVA_HOME, then whatever JAVA_HOME already says.
        foreach (var root in new[] { Configured(settings?.JavaHome), Configured(_env.GetEnvironmentVariable("JAVA_HOME"))})
            if (root is not null)
            {
                var candidate = Path.Combine(root, "bin", exe);
                if (_env.FileExists(candidate))
                    return candidate;
            }
        if (!string.IsNullOrWhiteSpace(garrinoRoot))
        {
            var garrinoJava = Path.Combine(garrinoRoot, "VendorTools", "VendorSuite", "java", "bin", exe);
            if (_env.FileExists(garrinoJava))
                return garrinoJava;
        }
        return FindOnPath(tool);
    }

    /// <summary>
    /// Python on Windows is normally reached through the "py" launcher, asked for Python 3.
    /// A plain "python" is the last resort.
    /// </summary>
    public PythonCommand? FindPython()
    {
        var configured = Configured(settings?.PythonPath);
        if (configured is not null && _env.FileExists(configured))
            return new PythonCommand(configured, []);
        var launcher = FindOnPath("py");
        if (launcher is not null)
            return new PythonCommand(launcher, ["-3"]);
        var interpreter = FindOnPath("python", skipStoreAliases: true);
        return interpreter is null ? null : new PythonCommand(interpreter, []);
    }

    private static string? Configured(string? value)
    { 
        // For example, a value of "C:\x" with spaces and quotes around it becomes C:\x. A value
        // that is blank after trimming becomes null.
        var trimmed = value?.Trim().Trim('"');
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Looks for a tool by the bare name, which is how both cmd.exe and CreateProcess find things on PATH.
    /// `Store aliases` are folders of zero-byte reparse points that make "python" open the Microsoft Store -
    /// finding one there is not a usable interpreter, so those folders can be skipped.
    /// </summary>
    public string? FindOnPath(string name, bool skipStoreAliases =  false)
    {
        var hasExtension = Path.HasExtension(name);
        foreach (var folder in _env.PathFolders)
        {
            // This is a substring test on the folder path, so any folder whose path contains
            // WindowsApps is skipped.
            if (skipStoreAliases && folder.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase))
                continue;
            // A name that already has an extension is tried exactly as given. Otherwise Windows
            // tries only the listed extensions, while other systems also try the bare name last.
            foreach (var extension in hasExtension ? new[] { "" } : OperatingSystem.IsWindows() ? PathExtensions : [.. PathExtensions, ""])
            {
                // The first existing candidate wins, in PATH folder order and then extension
                // order.
                var candidate = Path.Combine(folder, name + extension);
                if (_env.FileExists(candidate))
                    return candidate;
            }
        }
        return null;
    }

    private string? Fallback(string path) => _env.FileExists(path) ? path : null;
}
