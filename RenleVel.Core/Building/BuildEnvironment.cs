using System.Text.RegularExpressions;

namespace RenleVel.Core.Building;

/// <summary>
/// A known environment problem in a failed build, with plain instructions for fixing it.
/// </summary>
/// <param name="Code">The error code of the problem: MSB3644, MSB8020, MSB8036 or NETSDK1045.</param>
/// <param name="Title">The problem, in one short sentence.</param>
/// <param name="Advice">What to do about it.</param>
public sealed record BuildEnvironmentProblem(string Code, string Title, string Advice) {
    /// <summary>
    /// The first link in the advice, for example to the download page for Developer Packs, or <c>null</c> when there is none.
    /// </summary>
    public string? Link {
        get {
            var match = LinkPattern.Match(Advice);
            // A link that ends a sentence would otherwise keep its full stop.
            return match.Success ? match.Value.TrimEnd('.') : null;
        }
    }

    /// <summary>
    /// The problem a failed build ran into, when that is clear; <c>null</c> for other failures and for builds that succeeded.
    /// </summary>
    public static BuildEnvironmentProblem? Detect(BuildResult? build) {
        if (build == null || build.Succeeded) {
            return null;
        }
        // Failed steps are checked in order, and the first code found wins. Within one step,
        // MSB3644 beats MSB8020, then MSB8036, then NETSDK1045.
        foreach (var step in build.Steps.Where(s => !s.IsSuccess())) {
            // Only the tail of the output is searched, so a code printed earlier is not seen. A
            // null tail counts as empty.
            var output = step.OutputTail ?? "";
            if (output.Contains("MSB3644", StringComparison.Ordinal)) {
                var targeted = FrameworkVersion.Match(output);
                // For example, "Version=v4.7.2" gives ".NET Framework 4.7.2".
                var framework = targeted.Success ? ".NET Framework " + targeted.Groups[1].Value.TrimStart('v') : "the .NET Framework version of the project";
                return new BuildEnvironmentProblem("MSB3644", "The reference assemblies for " + framework + " are not installed on this computer", "Install the Developer Pack (targeting pack) for " + framework + " from https://aka.ms/msbuild/developerpacks, or with the Visual Studio Installer under Individual components, then choose Build again.");
            }
            if (output.Contains("MSB8020", StringComparison.Ordinal)) {
                var match = Toolset.Match(output);
                // An empty string means the toolset name was not found.
                var asked = match.Success ? match.Groups[1].Value : "";
                var problem = asked.Length > 0 ? "The C++ build tools " + asked + " that the project asks for are not installed on this computer" : "The C++ build tools that the project asks for are not installed on this computer";
                var toInstall = asked.Length > 0 ? "the component \"MSVC " + asked + " C++ x64/x86 build tools\" (shown in the Visual Studio Installer under Modify, Individual components)" : "the matching MSVC C++ build tools component (Visual Studio Installer, Modify, Individual components)";
                return new BuildEnvironmentProblem("MSB8020", problem, "Install " + toInstall + ", then choose Build again. Another way is to retarget the project to a toolset that is installed (in Visual Studio: Project, Properties, Platform Toolset); the assistant does not change that setting for you.");
            }
            if (output.Contains("MSB8036", StringComparison.Ordinal)) {
                var match = SdkVersion.Match(output);
                // The leading space lets the sentence read the same when no version was found.
                var version = match.Success ? " " + match.Groups[1].Value : "";
                return new BuildEnvironmentProblem("MSB8036", "The Windows SDK" + version + " that the project asks for is not installed on this computer", "Install the Windows SDK" + version + " with the Visual Studio Installer, then choose Build again.");
            }
            if (output.Contains("NETSDK1045", StringComparison.Ordinal)) {
                return new BuildEnvironmentProblem("NETSDK1045", "The installed .NET SDK is too old for the target framework of the project", "Install a newer .NET SDK from https://dotnet.microsoft.com/download, then choose Build again.");
            }
        }
        return null;
    }

    static readonly Regex FrameworkVersion = new(@"Version=(v\d+(?:\.\d+)*)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The toolset must be on the same line as MSB8020, so one from another message is not picked
    /// up. For example, "Platform Toolset = 'v143'" gives "v143".
    /// </summary>
    static readonly Regex Toolset = new(@"MSB8020[^\r\n]*?Platform Toolset\s*=\s*'(v\d+)'", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex SdkVersion = new(@"MSB8036[^\r\n]*?version\s+([0-9][0-9.]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex LinkPattern = new(@"https://[^\s,;)]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
