/*
 * Shows where a GARRINO install was detected and lets the user edit the tool paths stored in
 * settings. The constructor turns the detection result into display text and copies the stored
 * paths into editable fields. ApplyTo writes those fields back, trimmed, and leaves saving to the
 * caller. LoadToolsAsync looks for each build tool on a worker task, then fills Tools and replaces
 * the note.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using RenleVel.App.Infrastructure;
using RenleVel.App.Services;
using RenleVel.Core.Building;
using RenleVel.Core.Inspection;
using RenleVel.Core.Garrino;
using RenleVel.Core.Settings;

namespace RenleVel.App.ViewModels;

/// <summary>
/// The Settings tab with the GARRINO install and the build tools: where GARRINO was found, the paths to
/// use on this machine, and what each build tool looks like.
/// </summary>
public sealed class GarrinoTabVm : ObservableObject
{
    /// <summary>
    /// Kept so FindTools can read the settings and the GARRINO root later, on the worker task.
    /// </summary>
    private readonly AppServices _services;

    public GarrinoTabVm(AppServices services)
    {
        _services = services;
        var garrino = services.Garrino;
        var settings = services.Settings;

        // Edits to these fields stay here until ApplyTo copies them into the settings.
        InstallDir = settings.GarrinoInstallDir;
        MsbuildPath = settings.MsbuildPath;
        MavenPath = settings.MavenPath;
        GradlePath = settings.GradlePath;
        JavaHome = settings.JavaHome;
        PythonPath = settings.PythonPath;

        Root = garrino.Root ?? "Not found";
        // A found install with no version reads "unknown"; when nothing was found the version is
        // empty.
        Version = garrino.Version ?? (garrino.IsFound ? "unknown" : "");
        Source = garrino.Source switch
        {
            GarrinoLocationSource.SettingsOverride => "from the setting below",
            GarrinoLocationSource.Registry => "from the Windows registry",
            GarrinoLocationSource.DefaultFolder => "default folder",
            _ => ""
        };
        Found = garrino.IsFound;
        // Each file is listed by name only, and one whose name without extension is DEMOMA, in any
        // case, is marked " (demo)".
        VendorCodes = garrino.VendorCodeFiles.Count == 0
            ? "none found"
            : string.Join(", ", garrino.VendorCodeFiles.Select(f =>
                System.IO.Path.GetFileName(f)
                + (System.IO.Path.GetFileNameWithoutExtension(f)
                    .Equals("DEMOMA", StringComparison.OrdinalIgnoreCase)
                    ? " (demo)" : "")));
        // The not-found message is appended only when it is non-null, so HasWarnings is also true
        // when no install was found.
        Warnings = garrino.Warnings
            .Concat(garrino.NotFoundMessage is null
                ? Array.Empty<string>()
                : new[] { garrino.NotFoundMessage })
            .ToList();
        // Rows are sorted by language key, and a missing binding names at most its first two
        // missing items.
        Bindings = garrino.Languages
            .OrderBy(l => l.Key)
            .Select(l => new GarrinoBindingVm(
                ProjectInspector.DisplayName(l.Key),
                l.Value.Available ? "✓ found" : "✕ missing: " + string.Join(", ", l.Value.Missing.Take(2)),
                l.Value.Available))
            .ToList();
    }

    public bool Found { get; }
    public string Root { get; }
    public string Version { get; }
    public string Source { get; }
    public string VendorCodes { get; }
    public System.Collections.Generic.IReadOnlyList<string> Warnings { get; }
    public bool HasWarnings => Warnings.Count > 0;
    public System.Collections.Generic.IReadOnlyList<GarrinoBindingVm> Bindings { get; }

    public ObservableCollection<ToolRowVm> Tools { get; } = new();

    private string _toolsNote = "Looking for the build tools…";
    public string ToolsNote { get => _toolsNote; private set => Set(ref _toolsNote, value); }

    public string? InstallDir { get; set; }
    public string? MsbuildPath { get; set; }
    public string? MavenPath { get; set; }
    public string? GradlePath { get; set; }
    public string? JavaHome { get; set; }
    public string? PythonPath { get; set; }

    /// <summary>
    /// Looks for the build tools on a worker task and shows one row per tool once all are looked up.
    /// </summary>
    public async Task LoadToolsAsync()
    {
        // The await resumes on the caller's captured context, so Tools is filled there and not on
        // the worker task.
        foreach (var row in await Task.Run(() => FindTools()))
        {
            Tools.Add(row);
        }
        ToolsNote = "Found with the paths below first, then in the usual places. Nothing is installed or changed by looking.";
    }

    /// <summary>
    /// Any failure except OutOfMemoryException becomes null, which the tool row shows as "not
    /// found".
    /// </summary>
    private static string? Safe(Func<string?> find)
    {
        try { return find(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>Writes the path fields to the settings; the owning dialog saves them.</summary>
    public void ApplyTo(AppSettings settings)
    {
        // A null field stays null, and a blank field becomes an empty string rather than null.
        settings.GarrinoInstallDir = InstallDir?.Trim();
        settings.MsbuildPath = MsbuildPath?.Trim();
        settings.MavenPath = MavenPath?.Trim();
        settings.GradlePath = GradlePath?.Trim();
        settings.JavaHome = JavaHome?.Trim();
        settings.PythonPath = PythonPath?.Trim();
    }

    private List<ToolRowVm> FindTools()
    {
        // The locator reads the stored settings, not path fields that have been edited but not yet
        // applied.
        var locator = new ToolLocator(_services.Settings);
        var rows = new List<ToolRowVm>();
        void Add(string name, string? where) =>
            rows.Add(new ToolRowVm(name, where ?? "not found", where != null));

        Add("MSBuild", Safe(locator.FindMsBuild));
        Add("dotnet", Safe(locator.FindDotnet));
        // The GARRINO root may be null here when no install was found.
        Add("Java compiler", Safe(() => locator.FindJavac(_services.Garrino.Root)));
        Add("Maven", Safe(() => locator.FindMaven()));
        Add("Gradle", Safe(() => locator.FindGradle()));
        // The row shows the Display text of the Python result, and a null result shows as not
        // found.
        Add("Python", Safe(() => locator.FindPython()?.Display));
        return rows;
    }
}
