namespace RenleVel.Core.Inspection;

/// <summary>
/// A (file, line) hit on a code pattern the assistant cares about: an
/// entry point, a save/load point, or an existing GARRINO usage.
/// </summary>
public sealed record CodeLocation(string RelativePath, int Line, string Kind, string Snippet, string? Symbol = null);

/// <summary>
/// Stable vocabulary for <see cref="CodeLocation.Kind"/>, shared by the scan
/// (<see cref="ProjectInspector"/>) and its consumers. Keep every producer and
/// consumer pointed at these constants—never re-type the value as a literal,
/// because a drift between the two silently turns a match into a miss (which is
/// exactly how C# entry points once went undetected).
/// </summary>
public static class CodeLocationKinds
{
    // Entry-point kinds (see ProjectInspector.AddEntryPoint / AddCSharpEntry).
    public const string Main = "main";
    public const string WMain = "wmain";
    public const string TMain = "_tmain";
    public const string WinMain = "WinMain";
    public const string WWinMain = "wWinMain";
    /// <summary>
    /// Differs from Main only by case. The `is` checks compare strings ordinally, so the two kinds
    /// stay distinct.
    /// </summary>
    public const string CSharpMain = "Main";
    public const string TopLevelStatements = "top-level-statements";
    public const string JavaMain = "java-main";
    public const string PythonMainGuard = "python-main-guard";
    public const string PythonMainModule = "python-main-module";

    // Secondary entry points the tiered inspection pass surfaces (MX-103).
    // A secondary entry must not fill the files-to-modify list ahead of the
    // main or Program.Main one.
    public const string ApplicationRun = "Application.Run";
    public const string AppXaml = "App.xaml";
    /// <summary>
    /// RelevantFiles never lists entries of this kind, even when a project has no primary entry
    /// point.
    /// </summary>
    public const string PythonScript = "project.scripts";

    // Encrypted settings load/save points (MX-104), in SettingsLocations.
    public const string SettingsSave = "settings-save";
    /// <summary>
    /// RelevantFiles sorts the save and load kinds ahead of the file read/write kinds. Changing
    /// either pair changes that order.
    /// </summary>
    public const string SettingsLoad = "settings-load";
    public const string SettingsFileWrite = "settings-file-write";
    public const string SettingsFileRead = "settings-file-read";

    // Already-present GARRINO usage, in ExistingGarrinoUsage.
    public const string GarrinoUsage = "garrino-usage";

    /// <summary>Secondary entry points (MX-103), listed only when a project has no
    /// primary entry point.</summary>
    public static bool IsSecondaryEntry(string kind) =>
        kind is ApplicationRun or AppXaml or PythonScript;
}
