using System.Diagnostics;
using System.Reflection;

namespace RenleVel.Mcp.Setup;

/// <summary>The setup's verdict on the helper it finds in place.</summary>
internal enum HelperVersionState
{
    /// <summary>The helper reports a version the setup's own minimum covers.</summary>
    Current = 1,

    /// <summary>The helper reports a version below the setup's minimum: the installer must be re-downloaded.</summary>
    OutOfDate = 2,

    /// <summary>There is no helper file at all: the setup itself is damaged or missing a piece.</summary>
    Missing = 0,
}

/// <summary>
/// What the helper's own version says about this installer's minimum.
/// </summary>
internal sealed record HelperVersionResult(
    HelperVersionState State,
    Version? Installed,
    Version? Minimum)
{
    /// <summary>The words the setup says for <see cref="HelperVersionState.OutOfDate"/>.</summary>
    public string? Notice => State == HelperVersionState.OutOfDate
        ? HelperVersionCheck.Notice
        : null;
}

/// <summary>
/// Reads the helper's own version, and the minimum this tool build was made
/// against, and names the states that must end a run.
/// </summary>
/// <remarks>
/// The helper reports through its file version resource.
/// </remarks>
internal static class HelperVersionCheck
{
    /// <summary>
    /// The sentence shown when the installed helper is out of date.
    /// </summary>
    public const string Notice =
        "Your GARRINO Integrator installer is out of date. Download GARRINO-Integrator-Setup.exe again"
        + " from https://garrino-integrator.example and run it.";

    /// <summary>
    /// The minimum this build of the tool was made against, read from its own
    /// assembly metadata, three parts, or <c>null</c> when the metadata is
    /// absent or not a version.
    /// </summary>
    public static Version? RunningMinimum() =>
        ParseThreeParts(RunningMinimumText());

    /// <summary>
    /// The minimum metadata this build carries, trimmed, or "" when it carries none.
    /// </summary>
    public static string RunningMinimumText() =>
        typeof(HelperVersionCheck).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "GarrinoMinHelperVersion")
            ?.Value?
            .Trim() ?? "";

    /// <summary>
    /// What this build's minimum says about the installed helper, for the
    /// listener's startup check.
    /// </summary>
    /// <remarks>
    /// Null when the helper is current, when there is no minimum to compare
    /// to, when the helper is missing, or when its file cannot be read.
    /// </remarks>
    public static string? NoticeForRunningServer()
    {
        // Any of these file errors ends in no notice, so the startup check never stops the
        // listener over a helper it cannot read.
        try
        {
            // This looks at the default install path only, not at a SetupEnvironment's InstallDir.
            return Evaluate(SetupEnvironment.DefaultHelperPath(), RunningMinimum()).Notice;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Reads <paramref name="helperPath"/>'s version and judges it against <paramref name="minimum"/>.</summary>
    public static HelperVersionResult Evaluate(string helperPath, Version? minimum)
    {
        var installed = ReadFileVersion(helperPath);
        if (installed is null)
        {
            return new HelperVersionResult(HelperVersionState.Missing, null, minimum);
        }

        // The revision is deliberately ignored: the three parts are the
        // released number, and a rebuild of the same release is still current.
        var threePartMinimum = minimum is null ? null : ThreeParts(minimum);
        var outOfDate = threePartMinimum is not null && installed < threePartMinimum;
        return new HelperVersionResult(
            outOfDate ? HelperVersionState.OutOfDate : HelperVersionState.Current,
            installed,
            minimum);
    }

    /// <summary>Reads a dotted version's three parts, or <c>null</c> when it is not a version at all.</summary>
    public static Version? ParseThreeParts(string? text)
    {
        // A leading v is accepted: "v1.2" gives 1.2.0. A single part such as "1" fails TryParse
        // and gives null.
        if (!Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var v))
        {
            return null;
        }

        return ThreeParts(v);
    }

    /// <summary>
    /// A two-part Version has Build -1, which would sort below 1.2.0. Clamping to 0 makes 1.2 and
    /// 1.2.0 compare equal.
    /// </summary>
    private static Version ThreeParts(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0));

    private static Version? ReadFileVersion(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // A file without a version resource reads as 0.0.0, which is out of date against any
            // non-zero minimum.
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
        }
        catch (FileNotFoundException)
        {
            // The file vanished between the check and the read: report it
            // as missing.
            return null;
        }
    }
}
