using System;
using System.Collections.Generic;
using System.Linq;
using RenleVel.Core.Garrino;
using RenleVel.Core.Requests;

namespace RenleVel.Core.Inspection;

/// <summary>
/// Everything the integration pipeline needs to know about a project before it can
/// guide an integration: what it is, how it is built, where its entry points and
/// persisted settings live (or don't yet), whether GARRINO is already there, and what is
/// ambiguous. Built deterministically from <c>ProjectInspector</c> output—no LLM, no
/// network, no modification of the project.
/// </summary>
public sealed class ProjectInspection
{
    public string SourceFolder { get; init; } = "";

    public bool Exists { get; init; }

    public string Error { get; init; }

    public ProjectLanguage? Language { get; init; }

    /// <summary>How the language was decided ("Visual Studio project file (.vcxproj).").</summary>
    public string LanguageEvidence { get; init; } = "";

    public IReadOnlyList<ProjectLanguage> DetectedLanguages { get; init; } = System.Array.Empty<ProjectLanguage>();

    public BuildSystem BuildSystem { get; init; }

    /// <summary>Why the project cannot be guided, or <c>null</c> when supported.</summary>
    public string UnsupportedReason { get; init; }

    /// <summary>
    /// Whether the project is one the assistant can guide: it exists, its language
    /// was detected, and no unsupported reason was recorded.
    /// </summary>
    public bool IsSupported => Exists && Language != null && UnsupportedReason == null;

    /// <summary>Relative path of the file that declares the build.</summary>
    public string BuildFile { get; init; }

    public IReadOnlyList<string> ProjectFiles { get; init; } = System.Array.Empty<string>();

    public IReadOnlyList<string> SolutionFiles { get; init; } = System.Array.Empty<string>();

    /// <summary>Build platforms seen across the C++ projects (e.g. Win32, x64).</summary>
    public IReadOnlyList<string> VcxPlatforms { get; init; } = System.Array.Empty<string>();

    /// <summary>Build configurations seen across the C++ projects (e.g. Release).</summary>
    public IReadOnlyList<string> VcxConfigurations { get; init; } = System.Array.Empty<string>();

    public IReadOnlyList<string> TargetFrameworks { get; init; } = System.Array.Empty<string>();

    public bool HasGradleWrapper { get; init; }

    public bool HasMavenWrapper { get; init; }

    public PythonTestFramework PythonTestFramework { get; init; }

    public IReadOnlyList<CodeLocation> EntryPoints { get; init; } = System.Array.Empty<CodeLocation>();

    public IReadOnlyList<CodeLocation> SettingsLocations { get; init; } = System.Array.Empty<CodeLocation>();

    /// <summary>Earlier pre-SDK SafeNet GARRINO integration present in this project.</summary>
    public EarlierIntegration EarlierIntegration { get; init; }

    /// <summary>Where already-present GARRINO usage lives.</summary>
    public IReadOnlyList<CodeLocation> ExistingGarrinoUsage { get; init; } = System.Array.Empty<CodeLocation>();

    /// <summary>Direct GARRINO use outside managed code (unmanaged C/C++, Java, Python) —
    /// what makes an otherwise managed project's integration cross the managed/unmanaged
    /// boundary (MX-128).</summary>
    public IReadOnlyList<CodeLocation> UnmanagedGarrinoUsage { get; init; } = System.Array.Empty<CodeLocation>();

    /// <summary>Whether a local GARRINO login session exists (session.json). Informational
    /// for the report; verifying actual SDK access is not performed.</summary>
    public bool HasGarrinoLoginSession { get; init; }

    /// <summary>The one boundary fact support computes (MX-125), seeding the
    /// report recommendation and the graph badge.</summary>
    public RenleVel.Core.Garrino.GarrinoLanguageSupport GarrinoSupport { get; init; }

    /// <summary>Operator-facing sentence for the classification above.</summary>
    public string GarrinoSupportMessage { get; init; }

    public TestSetup Tests { get; init; } = TestSetup.Empty;

    public GitStatus Git { get; init; } = new();

    /// <summary>True when the scan hit its file cap before covering everything.</summary>
    public bool Truncated { get; init; }

    public int FilesScanned { get; init; }

    /// <summary>
    /// Ambiguities the grouper found (multiple solutions, no entry point, ...). A
    /// non-empty list means the assistant must ask rather than guess.
    /// </summary>
    public IReadOnlyList<string> Ambiguities { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// The files the integration's edits will plausibly touch, in the order they
    /// should be shown: the program entry points, then (for
    /// <see cref="IntegrationTask.EncryptDecrypt"/>) the settings files with save/load
    /// sites first, then the build file. Secondary entries (App.xaml,
    /// Application.Run, project.scripts) are listed only when there is no primary
    /// entry point, and project.scripts entries never. The list holds at most 12
    /// distinct paths.
    /// </summary>
    public IReadOnlyList<string> RelevantFiles(IntegrationTask task)
    {
        var result = new List<string>();
        // Paths that differ only by case count as one file. The first occurrence keeps its place
        // and its spelling.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Program entry points first: a large codebase can have many side entries,
        // which would push the program entry point out of the capped list.
        // A project whose only entry points are side ones keeps them.
        var primaryEntries = EntryPoints.Where(e => !CodeLocationKinds.IsSecondaryEntry(e.Kind)).ToList();
        // Any primary entry drops every secondary one. With no primary entry, secondaries are used
        // but project.scripts is still excluded. A project whose only entries are project.scripts
        // contributes no entry files.
        var entryOrder = primaryEntries.Count > 0
            ? primaryEntries
            : EntryPoints.Where(e => e.Kind != CodeLocationKinds.PythonScript);
        foreach (var entry in entryOrder)
            Add(entry.RelativePath);

        // For EncryptDecrypt, load/save sites pinpoint where the new code wires the
        // settings read/decrypt/save, so list them before plain file reads/writes
        // and before the build file.
        if (task.HasFlag(IntegrationTask.EncryptDecrypt))
        {
            // OrderBy is stable, so save/load sites come first and each group keeps scan order.
            // For example, [read A, save B, write C, load D] becomes B, D, A, C.
            foreach (var located in SettingsLocations.OrderBy(l =>
                         l.Kind is CodeLocationKinds.SettingsSave or CodeLocationKinds.SettingsLoad ? 0 : 1))
                Add(located.RelativePath);
        }

        // The build file is added last, so the cap can cut it. Without a BuildFile, the first
        // Python descriptor stands in. If there is none, the null is ignored by Add.
        Add(BuildFile ?? ProjectFiles.FirstOrDefault(IsPythonProjectFile));

        // The cap counts distinct paths because it runs after deduplication. With 10 entry files
        // and 3 settings files there are 13 paths, so the last settings file and the build file
        // fall off.
        return result.Take(12).ToList();

        void Add(string path)
        {
            // Null or empty paths are skipped, so they never take one of the 12 slots.
            if (string.IsNullOrEmpty(path)) return;
            if (seen.Add(path)) result.Add(path);
        }
    }

    /// <summary>
    /// Recognizes the Python project descriptors that stand in for the build file
    /// when <see cref="ProjectInspection.BuildFile"/> is not set.
    /// </summary>
    private static bool IsPythonProjectFile(string path)
    {
        // Only '/' is treated as a separator. With no '/', LastIndexOf returns -1, the slice
        // starts at 0, and the whole path is kept.
        var name = path[(path.LastIndexOf('/') + 1)..];
        return name.Equals("pyproject.toml", StringComparison.OrdinalIgnoreCase)
            || name.Equals("setup.py", StringComparison.OrdinalIgnoreCase)
            || name.Equals("setup.cfg", StringComparison.OrdinalIgnoreCase);
    }
}
