/*
 * Scans a source folder on disk and reports which supported language and build system it uses,
 * where the program starts, where settings are saved and loaded, what tests exist, and whether
 * licensing-API code from an earlier run is already present. Inspect drives everything: it
 * resolves the path, has a Context list up to MaxFiles files below it while skipping build-output
 * and dependency folders, then classifies .vcxproj and .csproj files, counts source files per
 * extension and ranks candidate languages. Every file read goes through the same Context, which
 * caches text, so project files parsed by several helpers are read from disk once. Uncertain
 * choices are not errors: they become sentences in an ambiguities list, while a missing folder or
 * no supported project shows up in Error or UnsupportedReason.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenleVel.Core.Garrino;
using RenleVel.Core.Garrino.Kit;
using RenleVel.Core.Requests;

namespace RenleVel.Core.Inspection;

/// <summary>
/// Holds no state apart from the injected git client, so one instance can inspect several folders;
/// each Inspect call builds its own Context.
/// </summary>
public sealed class ProjectInspector
{
    /// <summary>
    /// Cap on the paths listed by Context.Enumerate; reaching it stops the walk and sets Truncated,
    /// so every later count covers only the first MaxFiles paths in walk order.
    /// </summary>
    public const int MaxFiles = 5000;
    /// <summary>
    /// Files larger than this (1 MiB) are treated as unreadable by ReadText and so skipped by every
    /// content check, though they still count in the file totals.
    /// </summary>
    public const long MaxContentBytes = 1_048_576;

    /// <summary>
    /// Type GUID that CountSolutionProjects compares, case-insensitively and without braces, to
    /// leave such entries out of a .sln project count.
    /// </summary>
    private const string SolutionFolderType = "2150E333-8FDC-42A3-9474-1A3956D46DE8";
    /// <summary>
    /// Upper bound on the Files list of a TestSetup; the Folders and Projects lists are not capped.
    /// </summary>
    private const int MaxTestFiles = 8;

    /// <summary>
    /// Folder names, matched case-insensitively against a single folder name, that Enumerate never
    /// descends into, so no file below one of them is listed at any depth.
    /// </summary>
    static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "bin", "obj", "x64", "x86", "Debug", "Release", "target", "build", "out",
        ".gradle", "node_modules", "__pycache__", ".venv", "venv", "env", ".vs", ".idea", "packages"
    };

    /// <summary>
    /// A path counts as a test path when any folder segment, not the file name, matches one of
    /// these, case-insensitively.
    /// </summary>
    static readonly HashSet<string> TestFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "test", "tests", "unittest", "unittests"
    };

    /// <summary>
    /// Only files with these extensions, plus pom.xml, are read line by line in Inspect's content
    /// scan; other files are only counted or matched by name. .kt is absent, so Kotlin sources are
    /// counted but never read.
    /// </summary>
    static readonly HashSet<string> ContentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".c", ".h", ".cpp", ".cc", ".cxx", ".hpp", ".hh", ".hxx", ".cs", ".java", ".py", ".xaml", ".toml",
        ".vcxproj", ".csproj", ".gradle", ".kts", ".cfg", ".props", ".targets"
    };

    /// <summary>
    /// Matches one Project(...) line of a classic .sln and captures the type GUID and the project
    /// path; for example Project("{X}") = "App", "App\App.csproj" yields type X and path
    /// App\App.csproj. Multiline makes ^ anchor at every line.
    /// </summary>
    static readonly Regex SolutionProject = new(
        "^Project\\(\"\\{(?<type>[0-9A-Fa-f\\-]+)\\}\"\\)\\s*=\\s*\"[^\"]*\",\\s*\"(?<path>[^\"]+)\"",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Matched against the raw .vcxproj text, so a mention of any of these native test libraries
    /// anywhere in the project file, even in a comment or an include path, marks it as a test
    /// project. Word boundaries keep names like gtest from matching inside longer identifiers.
    /// </summary>
    static readonly Regex NativeTestFrameworkText = new(
        "CppUnitTestFramework|\\bgtest\\b|\\bgmock\\b|\\bcatch2?\\b|\\bdoctest\\b|boost_unit_test|BOOST_TEST|Microsoft\\.googletest",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Result of AnalyzeVcxproj: the C or C++ decision with a readable reason, and the distinct
    /// platforms and configurations in the order they were declared.
    /// </summary>
    private sealed record VcxInfo(
        string Path, ProjectLanguage Language, string Evidence, List<string> Platforms, List<string> Configurations);

    /// <summary>
    /// Result of AnalyzeCsproj; Note carries a sentence for the ambiguities list when the framework
    /// family had to be assumed, and Inspect adds it only for the project it chooses.
    /// </summary>
    private sealed record CsInfo(
        string Path, ProjectLanguage Language, string Evidence, bool IsSdkStyle, bool IsExecutable,
        List<string> TargetFrameworks, string? Note);

    /// <summary>
    /// Called once, at the end of Inspect, for the status of the resolved folder.
    /// </summary>
    private readonly IGitClient _git;

    /// <summary>
    /// Appended to the messages that explain why no language was detected.
    /// </summary>
    private const string SupportedList =
        "The pilot supports C and C++ (Visual Studio .vcxproj), C# (.csproj), Java (Maven or Gradle) and Python.";

    public ProjectInspector(IGitClient git)
    {
        // Failing here on null lets Inspect call GetStatus without a check.
        _git = git ?? throw new ArgumentNullException(nameof(git));
    }

    /// <summary>
    /// Human-readable name used in every message; a value not listed falls back to the enum's own
    /// name.
    /// </summary>
    public static string DisplayName(ProjectLanguage language) => language switch
    {
        ProjectLanguage.C => "C",
        ProjectLanguage.Cpp => "C++",
        ProjectLanguage.CSharpNetFramework => "C# (.NET Framework)",
        ProjectLanguage.CSharpModern => "C# (.NET 5 or later)",
        ProjectLanguage.Java => "Java",
        ProjectLanguage.Python => "Python",
        _ => language.ToString()
    };

    /// <summary>
    /// Runs the inspection in a fixed order: path checks, file listing, project classification,
    /// language ranking, build-system choice for the winning language, content scan,
    /// earlier-integration lookup, test detection and the licensing-support check. request and
    /// garrino may be null: a null request skips the settings checks and a null garrino gives a
    /// support message instead of support data. Only a blank or unresolvable path or a missing
    /// folder returns early.
    /// </summary>
    public ProjectInspection Inspect(
        string sourceFolder, ParsedRequest request, GarrinoInstallation? garrino)
    {
        string full;
        try
        {
            // A blank argument becomes empty here, so the single length test below covers blank
            // and malformed input alike; a relative path is resolved against the process's current
            // directory.
            full = string.IsNullOrWhiteSpace(sourceFolder)
                ? string.Empty
                : Path.GetFullPath(sourceFolder);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Malformed paths (invalid characters, unsupported format, too long) are reported like
            // a blank one instead of throwing.
            full = string.Empty;
        }

        if (full.Length == 0)
        {
            // The argument is echoed back as given, since there is no resolved path to show.
            return new ProjectInspection
            {
                SourceFolder = sourceFolder ?? string.Empty,
                Exists = false,
                Error = "No valid source folder was given."
            };
        }

        if (!Directory.Exists(full))
        {
            return new ProjectInspection
            {
                SourceFolder = full,
                Exists = false,
                Error = $"The folder '{full}' doesn't exist."
            };
        }

        var ctx = new Context(full);
        // Enumerate must run before Files is used; every later step works on this one list of
        // '/'-separated paths relative to full.
        ctx.Enumerate();
        var files = ctx.Files;

        // --- Project files ----------------------------------------------
        var vcxAll = files.Where(f => Ext(f) == ".vcxproj").ToList();
        var csAll = files.Where(f => Ext(f) == ".csproj").ToList();

        // Test projects are excluded only when something other than what they
        // are tests looks like their product.
        var vcxTests = vcxAll.Where(f => IsNativeTestProject(ctx, f)).ToList();
        // The framework result is discarded here; DetectTests asks IsCsTestProject again to learn
        // which framework a test project uses.
        var csTests = csAll.Where(f => IsCsTestProject(ctx, f, out _)).ToList();

        // The product projects are whatever stays after the test projects are taken out.
        var vcx = vcxAll.Except(vcxTests).ToList();
        var cs = csAll.Except(csTests).ToList();

        // When every .vcxproj looks like a test project, they are all treated as the product and
        // none counts as a test, so a lone project named, say, MathTest.vcxproj still decides the
        // language.
        if (vcx.Count == 0)
        {
            vcx = vcxAll;
            vcxTests = new List<string>();
        }

        if (cs.Count == 0)
        {
            cs = csAll;
            csTests = new List<string>();
        }

        // Folders of the remaining test projects; source files under them are left out of the
        // entry-point and settings search. A project at the root gives an empty folder and is
        // dropped, so root-level files are never excluded this way.
        var testProjectFolders = vcxTests.Concat(csTests).Select(DirectoryOf).Where(d => d.Length > 0).ToList();

        var pomFiles = files.Where(f =>
            Name(f).Equals("pom.xml", StringComparison.OrdinalIgnoreCase)).ToList();
        var gradleFiles = files.Where(f =>
            Name(f).Equals("build.gradle", StringComparison.OrdinalIgnoreCase)
            || Name(f).Equals("build.gradle.kts", StringComparison.OrdinalIgnoreCase)).ToList();

        // Both .sln and .slnx solutions; their project counts are consulted only when exactly one
        // project file was found.
        var slnFiles = files.Where(f =>
        {
            var x = Ext(f);
            return x is ".sln" or ".slnx";
        }).ToList();

        // Source counts by extension; header files are not counted, so a folder with only .h files
        // counts as zero C and C++ sources.
        int cFiles = Count(".c");
        int cppFiles = Count(".cpp", ".cc", ".cxx");
        int csFiles = Count(".cs");
        int javaFiles = Count(".java");
        int kotlinFiles = Count(".kt");
        int pyFiles = Count(".py");

        // Collects every sentence the caller must confirm with the user; the analyzers below
        // append to it as well.
        var ambiguities = new List<string>();

        // Only the product projects are analyzed, which after the fallback above may be all of
        // them.
        var vcxInfos = vcx.Select(f => AnalyzeVcxproj(ctx, f, ambiguities)).ToList();
        var csInfos = cs.Select(f => AnalyzeCsproj(ctx, f, ambiguities)).ToList();

        // --- Language decision -------------------------------------------
        var detected = new List<(ProjectLanguage Language, int Count, int Priority, string Evidence)>();

        // Each vcxproj language found adds one candidate. Its weight is the matching source count
        // with a floor of 1, so a project whose sources lie outside the folder still counts;
        // priority 0 for C and 1 for C++ decides a tie in favour of C.
        foreach (var group in vcxInfos.GroupBy(v => v.Language))
        {
            var lang = group.Key;
            detected.Add((lang, Math.Max(1, lang == ProjectLanguage.C ? cFiles : cppFiles),
                lang == ProjectLanguage.C ? 0 : 1, group.First().Evidence));
        }

        // The project Inspect would build decides which C# family gets priority 2; any other
        // family among the .csproj files gets 3. Both weigh by the total .cs count, so on equal
        // counts a C or C++ candidate ranks above C#.
        var pickedCsproj = PreferredCsproj(csInfos);
        foreach (var family in csInfos.Select(c => c.Language).Distinct())
        {
            var first = csInfos.First(c => c.Language == family);
            detected.Add((family, Math.Max(1, csFiles), family == pickedCsproj?.Language ? 2 : 3, first.Evidence));
        }

        // Kotlin is taken as the build's language only when Kotlin sources, no Java sources and a
        // Maven or Gradle file are all present; Java is then not offered and Kotlin is reported as
        // unsupported. Example: 12 .kt files, 0 .java files and a build.gradle.kts give true.
        bool ktReasonToUsePom = kotlinFiles > 0 && javaFiles == 0
                                                && (gradleFiles.Count > 0 || pomFiles.Count > 0);
        if (!ktReasonToUsePom)
        {
            if (pomFiles.Count > 0 || gradleFiles.Count > 0 || javaFiles > 0)
            {
                // The evidence names the first build file in walk order, which need not be the one
                // chosen later by depth.
                var evidence =
                    pomFiles.Count > 0
                        ? $"{pomFiles[0]} is a Maven project; {javaFiles} Java file(s)"
                        : gradleFiles.Count > 0
                            ? $"{gradleFiles[0]} is a Gradle project; {javaFiles} Java file(s)"
                            : $"{javaFiles} Java file(s) without a Maven or Gradle build file";
                // Java's priority 4 means it wins ties only against Python.
                detected.Add((ProjectLanguage.Java, Math.Max(1, javaFiles), 4, evidence));
            }
        }

        if (pyFiles > 0)
        {
            // Python's weight is its file count with no floor, and priority 5 makes it lose every
            // tie.
            detected.Add((ProjectLanguage.Python, pyFiles, 5, $"{pyFiles} Python file(s)"));
        }

        // The highest count ranks first; on equal counts the lower priority does. Example: one
        // .vcxproj with 40 .cpp files and 40 .py files gives C++ (priority 1) before Python; 3 .cs
        // files and 10 .py files give Python first.
        detected = detected.OrderByDescending(c => c.Count).ThenBy(c => c.Priority).ToList();

        // --- Unsupported stacks ------------------------------------------
        var unsupported = new List<string>();
        // Marker files of other stacks; they only explain an empty result or add a warning and
        // never change the chosen language.
        if (files.Any(f => Name(f).Equals("Cargo.toml", StringComparison.OrdinalIgnoreCase)))
        {
            unsupported.Add("Rust");
        }

        if (files.Any(f => Name(f).Equals("go.mod", StringComparison.OrdinalIgnoreCase)))
        {
            unsupported.Add("Go");
        }

        if (files.Any(f => Name(f).Equals("package.json", StringComparison.OrdinalIgnoreCase)))
        {
            unsupported.Add("JavaScript/TypeScript");
        }

        if (files.Any(f => Ext(f) == ".vbproj"))
        {
            unsupported.Add("VB.NET");
        }

        if (files.Any(f => Ext(f) is ".dpr" or ".dproj"))
        {
            unsupported.Add("Delphi");
        }

        if (files.Any(f => Ext(f) == ".fsproj"))
        {
            unsupported.Add("F#");
        }

        if (ktReasonToUsePom)
        {
            unsupported.Add("Kotlin");
        }

        string? unsupportedReason = null;
        // With no candidate, the reason is chosen in this order: named unsupported stacks, then a
        // CMake file, then bare C or C++ sources, then a generic message. Example: Cargo.toml and
        // go.mod give "Rust and Go aren't supported yet." followed by the supported list.
        if (detected.Count == 0)
        {
            var hasCmake = files.Any(f => Name(f).Equals("CMakeLists.txt", StringComparison.OrdinalIgnoreCase));
            if (unsupported.Count > 0)
            {
                var verb = unsupported.Count == 1 ? "isn't" : "aren't";
                unsupportedReason = $"{string.Join(" and ", unsupported)} {verb} supported yet. {SupportedList}";
            }
            else if (hasCmake)
            {
                unsupportedReason = "CMake projects aren't supported in the pilot; a Visual Studio .vcxproj is required";
            }
            else if (cFiles + cppFiles > 0)
            {
                unsupportedReason =
                    "C and C++ sources were found but no Visual Studio .vcxproj; a .vcxproj is required in the pilot.";
            }
            else
            {
                unsupportedReason = $"No supported project was found in this folder. {SupportedList}";
            }
        }
        else if (unsupported.Count > 0)
        {
            // When a supported language was found, other stacks only produce a warning.
            ambiguities.Add(
                $"The folder also contains {string.Join(" and ", unsupported)} project files; the pilot ignores them.");
        }

        // The top-ranked candidate is the inspected language; null when nothing was detected,
        // which leaves the build system as None and skips every language-specific section below.
        var language = detected.Count > 0 ? detected[0].Language : (ProjectLanguage?)null;
        var detectedLanguages = detected.Select(c => c.Language).ToList();
        var languageEvidence = detected.Count > 0 ? detected[0].Evidence : "";

        // --- Multiple languages ------------------------------------------
        if (detectedLanguages.Count > 1)
        {
            // Candidates are listed in rank order, so the first one named is the language the
            // inspection assumes.
            ambiguities.Add(
                $"The folder contains several languages ({string.Join(", ", detectedLanguages.Select(DisplayName))}); " +
                $"confirm which one the integration targets. The inspection assumes {DisplayName(detectedLanguages[0])}.");
        }

        // --- Build system ------------------------------------------------
        var buildSystem = BuildSystem.None;
        string? buildFile = null;
        var vcxPlatforms = new List<string>();
        var vcxConfigurations = new List<string>();
        var targetFrameworks = new List<string>();
        bool hasGradleWrapper = false;
        bool hasMavenWrapper = false;
        // Replaced after the content scan by the result of DetectTests.
        var testSetup = TestSetup.Empty;
        var pythonFramework = PythonTestFramework.None;
        var projectFiles = new List<string>();

        if (language is ProjectLanguage.C or ProjectLanguage.Cpp)
        {
            // A detected C or C++ language implies at least one analyzed project of that language,
            // so First finds one. The shallowest project wins, then the ordinally smallest path;
            // App/App.vcxproj comes before Lib/Core/Core.vcxproj.
            var chosen = vcxInfos
                .Where(v => v.Language == language)
                .OrderBy(v => Depth(v.Path))
                .ThenBy(v => v.Path, StringComparer.Ordinal)
                .First();

            buildSystem = BuildSystem.MsBuildCpp;
            buildFile = chosen.Path;
            vcxPlatforms.AddRange(chosen.Platforms);
            vcxConfigurations.AddRange(chosen.Configurations);
            // All product .vcxproj files are listed, not only those of the chosen language, so a
            // folder mixing C and C++ projects still gets the several-projects warning.
            projectFiles.AddRange(vcx);

            // Warns only when platforms were found and every one is Win32; a project with no
            // ProjectConfiguration entries gets no warning.
            if (vcxPlatforms.Count > 0 && vcxPlatforms.All(p => p.Equals("Win32", StringComparison.OrdinalIgnoreCase)))
            {
                ambiguities.Add(
                    $"{chosen.Path} only has a Win32 platform. Sentinel GARRINO has 32-bit libraries too, so this can work; " +
                    "confirm that 32-bit is the intended target.");
            }
        }
        else if (language is ProjectLanguage.CSharpNetFramework or ProjectLanguage.CSharpModern)
        {
            // Executables come before libraries, then the shallowest and ordinally first path;
            // this is PreferredCsproj's order restricted to the winning family, so a family is
            // always present and First finds one.
            var chosen = csInfos
                .Where(c => c.Language == language)
                .OrderByDescending(c => c.IsExecutable)
                .ThenBy(c => Depth(c.Path))
                .ThenBy(c => c.Path, StringComparer.Ordinal)
                .First();

            // SDK-style projects map to the dotnet SDK build, all others to the MSBuild legacy
            // .NET build.
            buildSystem = chosen.IsSdkStyle ? BuildSystem.DotNetSdk : BuildSystem.MsBuildLegacyDotNet;
            buildFile = chosen.Path;
            targetFrameworks.AddRange(chosen.TargetFrameworks);
            projectFiles.AddRange(cs);

            if (!chosen.IsSdkStyle)
            {
                ambiguities.Add(
                    $"{chosen.Path} is a legacy (non-SDK) project file; it is built with MSBuild and source files are listed in " +
                    "the project file, so new files must be added to it.");
            }

            if (chosen.TargetFrameworks.Count > 1)
            {
                ambiguities.Add(
                    $"{chosen.Path} targets several frameworks ({string.Join(", ", chosen.TargetFrameworks)}); " +
                    "confirm which one the integration is built for.");
            }

            // Only the chosen project's note is reported; notes of the other .csproj files are
            // dropped.
            if (chosen.Note != null)
            {
                ambiguities.Add(chosen.Note);
            }
        }
        else if (language == ProjectLanguage.Java)
        {
            // Both flags can be true; Maven then wins and the Gradle file is only mentioned in the
            // warning.
            bool maven = pomFiles.Count > 0;
            bool gradle = gradleFiles.Count > 0;
            // The shallowest build file wins, ties broken by ordinal path; null when there is none
            // of that kind.
            var pom = pomFiles.OrderBy(Depth).ThenBy(p => p, StringComparer.Ordinal).FirstOrDefault();
            var gr = gradleFiles.OrderBy(Depth).ThenBy(p => p, StringComparer.Ordinal).FirstOrDefault();

            if (maven && gradle)
            {
                ambiguities.Add(
                    $"Both Maven ({pom}) and Gradle ({gr}) build files are present; confirm which build to use. " +
                    "The inspection assumes Maven.");
            }

            if (maven)
            {
                buildSystem = BuildSystem.Maven;
                buildFile = pom;
            }
            else if (gradle)
            {
                buildSystem = BuildSystem.Gradle;
                buildFile = gr;
            }
            else
            {
                ambiguities.Add(
                    "Java files were found but no Maven (pom.xml) or Gradle (build.gradle) build file; confirm how the project is built.");
            }

            // With neither build file both lists are empty, so nothing is added.
            projectFiles.AddRange(maven ? pomFiles : gradleFiles);

            // Wrappers are looked for beside the chosen build file and at the folder root; with no
            // build file javaDir is empty and both lookups check the root.
            var javaDir = buildFile == null ? "" : DirectoryOf(buildFile);
            hasGradleWrapper = HasFileIn(files, javaDir, "gradlew", "gradlew.bat")
                               || HasFileIn(files, "", "gradlew", "gradlew.bat");
            hasMavenWrapper = HasFileIn(files, javaDir, "mvnw", "mvnw.cmd")
                              || HasFileIn(files, "", "mvnw", "mvnw.cmd");
        }
        else if (language == ProjectLanguage.Python)
        {
            // Python has no project file to choose, so buildFile stays null.
            buildSystem = BuildSystem.PythonNone;
        }

        // Checked whenever Python was detected at all, even when another language ranked first, so
        // mixed folders also report it.
        if (detectedLanguages.Contains(ProjectLanguage.Python))
        {
            pythonFramework = DetectPythonTestFramework(ctx);
        }

        // --- Projects this folder may contain ambiguity about ------------
        if (projectFiles.Count > 1)
        {
            // At most six project paths are quoted, with ", ..." marking that there are more.
            ambiguities.Add(
                $"Several project files were found ({string.Join(", ", projectFiles.Take(6))}{(projectFiles.Count > 6 ? ", ..." : "")}); " +
                $"confirm which project the integration targets. The inspection assumes {buildFile}.");
        }
        else if (language is ProjectLanguage.C or ProjectLanguage.Cpp
                 or ProjectLanguage.CSharpNetFramework or ProjectLanguage.CSharpModern)
        {
            // Reached only for C, C++ or C# with a single project file. Each solution's count is
            // reduced by every test project found in the folder, not only those it lists; two or
            // more remaining projects produce a warning.
            foreach (var solution in slnFiles)
            {
                int count = CountSolutionProjects(ctx, solution) - csTests.Count - vcxTests.Count;
                if (count > 1)
                {
                    ambiguities.Add(
                        $"The solution {solution} lists {count} projects; confirm which project the integration targets.");
                }
            }
        }

        // --- Existing GARRINO / entry points / settings / tests ----------------
        var buildFiles = files
            .Where(f =>
            {
                // Every build-related file in the folder regardless of language; this list, not
                // projectFiles, is returned as ProjectFiles. The StartsWith tests cover both
                // build.gradle and build.gradle.kts, and likewise settings.gradle and
                // settings.gradle.kts.
                var name = Name(f);
                var ext = Ext(f);
                return ext == ".vcxproj" || ext == ".csproj" ||
                       name.Equals("pom.xml", StringComparison.OrdinalIgnoreCase) ||
                       name.StartsWith("build.gradle", StringComparison.OrdinalIgnoreCase) ||
                       name.StartsWith("settings.gradle", StringComparison.OrdinalIgnoreCase) ||
                       name.Equals("pyproject.toml", StringComparison.OrdinalIgnoreCase) ||
                       name.Equals("setup.py", StringComparison.OrdinalIgnoreCase) ||
                       name.Equals("setup.cfg", StringComparison.OrdinalIgnoreCase) ||
                       name.Equals("requirements.txt", StringComparison.OrdinalIgnoreCase);
            })
            .ToList();

        // Result lists filled by SourceScanner during the single pass below; garrinoCodeFiles and
        // markerFiles keep the files carrying each of the two marker kinds.
        var entryPoints = new List<CodeLocation>();
        var settingsLocations = new List<CodeLocation>();
        var garrinoUsages = new List<CodeLocation>();
        var garrinoCodeFiles = new List<string>();
        var markerFiles = new List<string>();
        var reusedCodeFiles = new List<string>();

        // One pass over every listed file; only content extensions and pom.xml are read, each
        // through ReadLines, which does not add to the text cache.
        foreach (var rel in files)
        {
            var ext = Ext(rel);
            if (!ContentExtensions.Contains(ext) && !Name(rel).Equals("pom.xml", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Null means the file could not be read or is larger than MaxContentBytes; such files
            // are skipped without a message.
            var lines = ctx.ReadLines(rel);
            if (lines == null)
            {
                continue;
            }

            // Files in the tool's own garrino folder are not scanned for GARRINO usage or markers.
            if (!IsInGarrinoFolder(rel))
            {
                // Comparing the count before and after the call tells whether this file added any
                // usages.
                int before = garrinoUsages.Count;
                SourceScanner.FindGarrinoUsage(rel, lines, garrinoUsages);
                var (hasCodeMarker, hasIntegrationMarker) = SourceScanner.FindMarkers(lines);
                if (hasCodeMarker)
                {
                    garrinoCodeFiles.Add(rel);
                }

                if (hasIntegrationMarker)
                {
                    markerFiles.Add(rel);
                }

                // A file that both calls the API and performs a login is recorded as a candidate
                // for reusing an existing session.
                if (garrinoUsages.Count > before && SourceScanner.HasLogin(lines))
                {
                    reusedCodeFiles.Add(rel);
                }
            }

            // Entry points and settings are sought only outside conventional test folders and
            // outside the folders of detected test projects, so a test runner's main is not taken
            // for the program's.
            if (!IsInTestFolder(rel) && !IsInFolders(rel, testProjectFolders))
            {
                SourceScanner.FindEntryPoints(rel, ext, lines, entryPoints);

                // The settings search is limited to source extensions; project and configuration
                // files in ContentExtensions still feed the entry-point scan.
                if (ext is ".c" or ".h" or ".cpp" or ".cxx" or ".hpp" or ".hxx" or ".cc" or ".hh"
                    or ".cs" or ".py" or ".java")
                {
                    SourceScanner.FindSettings(rel, ext, lines, settingsLocations);
                }
            }
        }

        // Counts distinct files with a primary entry point, so two entry points in one file don't
        // warn. Example: Program.cs and Tools/Main.cs each with one give 2, and the warning lists
        // up to six file:line pairs.
        var duplicateEntryPoints = entryPoints.Where(e => !CodeLocationKinds.IsSecondaryEntry(e.Kind))
            .Select(e => e.RelativePath).Distinct().ToList();
        if (language != null && duplicateEntryPoints.Count > 1)
        {
            var locations = entryPoints.Where(e => !CodeLocationKinds.IsSecondaryEntry(e.Kind))
                .Select(e => $"{e.RelativePath}:{e.Line}");
            ambiguities.Add(
                "Several entry points were found (" + string.Join(", ", locations.Take(6)) +
                "); confirm which one runs at startup.");
        }
        else if (entryPoints.Count == 0 && language != null)
        {
            // Any entry point, even a secondary one, suppresses this message.
            ambiguities.Add("No entry point (main function or equivalent) was found; confirm where the program starts.");
        }

        // Settings checks run only when the request asks for encryption; a null request or Tasks
        // without that flag skips them.
        if (request?.Tasks.HasFlag(IntegrationTask.EncryptDecrypt) == true)
        {
            var saves = settingsLocations.Where(s => s.Kind == "settings-save").ToList();
            var loads = settingsLocations.Where(s => s.Kind == "settings-load").ToList();
            // Four outcomes: nothing found, only one side found, more than one of either, or
            // exactly one save and one load, which adds nothing.
            if (saves.Count == 0 && loads.Count == 0)
            {
                ambiguities.Add("No settings save or load functions were found; confirm where the settings file is written and read.");
            }
            else if (saves.Count == 0 || loads.Count == 0)
            {
                ambiguities.Add(
                    $"Only a settings {(saves.Count == 0 ? "load" : "save")} function was found; " +
                    $"confirm where the settings are {(saves.Count == 0 ? "saved" : "loaded")}.");
            }
            else if (saves.Count > 1 || loads.Count > 1)
            {
                var candidates = saves.Concat(loads).Select(s => $"{s.RelativePath}:{s.Line}");
                ambiguities.Add(
                    "Several settings save or load candidates were found (" + string.Join(", ", candidates) +
                    "); confirm which ones handle the settings file.");
            }
        }

        // --- Earlier integration -------------------------------------------
        var earlier = ReadEarlierIntegration(ctx, files, garrinoCodeFiles, markerFiles);
        // Code files recorded by the earlier run; usages in any other file count as unmanaged.
        var managedFiles = new HashSet<string>(
            (earlier?.CodeFiles ?? Array.Empty<string>()), StringComparer.OrdinalIgnoreCase);
        var unmanaged = garrinoUsages.Where(u => !managedFiles.Contains(u.RelativePath)).ToList();
        // Every path touched by any recorded run, compared case-insensitively; a file with a login
        // that is not among them also counts as a reusable session.
        var manifestFiles = new HashSet<string>(
            (earlier?.Manifest?.Runs ?? Array.Empty<ManifestRun>())
            .SelectMany(r => r.Files.Select(f => f.Path)), StringComparer.OrdinalIgnoreCase);
        bool hasSession = earlier?.HasReusableSession == true
            || reusedCodeFiles.Any(f => !manifestFiles.Contains(f));

        // Reports the number of unmanaged usages and the first one in scan order.
        if (unmanaged.Count > 0)
        {
            var first = unmanaged[0];
            ambiguities.Add(
                $"The project already contains Sentinel GARRINO calls ({unmanaged.Count} place(s), first at {first.RelativePath}:{first.Line}); " +
                "confirm whether to extend or replace the existing integration.");
        }

        // Runs after the content scan and reads through the same Context, so project files already
        // parsed come from the cache.
        testSetup = DetectTests(ctx, language, csTests, vcxTests, pythonFramework, pomFiles, gradleFiles);

        // --- GARRINO support ---------------------------------------------------
        GarrinoLanguageSupport? support = null;
        string? supportError = null;
        // Support is looked up only when an installation was given and found and a language was
        // detected; otherwise support stays null and a message explains why, or nothing does when
        // there is no language.
        if (garrino == null)
        {
            supportError = "The Sentinel GARRINO installation hasn't been checked.";
        }
        else if (!garrino.IsFound)
        {
            supportError = garrino.NotFoundMessage ?? "Sentinel GARRINO was not found on this computer.";
        }
        else if (language != null)
        {
            // A language absent from the installation's table is reported as missing every binding
            // file; a present but unavailable entry keeps its data and lists what is missing.
            if (garrino.Languages.TryGetValue(language.Value, out var found))
            {
                support = found;
                if (!found.Available)
                {
                    supportError = GarrinoUnsupportedMessage(language.Value, found.Missing);
                }
            }
            else
            {
                supportError = GarrinoUnsupportedMessage(language.Value, new[] { "all binding files" });
            }
        }

        // The git status is taken last, for the resolved folder.
        var git = _git.GetStatus(full);

        // FilesScanned is the number of listed paths, not of files read; Truncated tells whether
        // the MaxFiles cap cut the listing short.
        return new ProjectInspection
        {
            SourceFolder = full,
            Exists = true,
            Language = language,
            LanguageEvidence = languageEvidence,
            DetectedLanguages = detectedLanguages.ToList(),
            UnsupportedReason = unsupportedReason,
            ProjectFiles = buildFiles,
            SolutionFiles = slnFiles,
            BuildSystem = buildSystem,
            BuildFile = buildFile,
            HasGradleWrapper = hasGradleWrapper,
            HasMavenWrapper = hasMavenWrapper,
            PythonTestFramework = pythonFramework,
            VcxPlatforms = vcxPlatforms,
            VcxConfigurations = vcxConfigurations,
            TargetFrameworks = targetFrameworks,
            EntryPoints = entryPoints,
            SettingsLocations = settingsLocations,
            ExistingGarrinoUsage = garrinoUsages,
            EarlierIntegration = earlier,
            UnmanagedGarrinoUsage = unmanaged,
            HasGarrinoLoginSession = hasSession,
            Tests = testSetup,
            Git = git,
            GarrinoSupport = support,
            GarrinoSupportMessage = supportError,
            Ambiguities = ambiguities,
            FilesScanned = files.Count,
            Truncated = ctx.Truncated
        };

        // Number of files with one of the given extensions.
        int Count(params string[] exts) => files.Count(f => exts.Contains(Ext(f)));
    }

    /// <summary>
    /// Message for a language the installation can't serve; the missing items are joined with
    /// commas.
    /// </summary>
    private static string GarrinoUnsupportedMessage(ProjectLanguage language, IReadOnlyList<string> missing) =>
        $"Sentinel GARRINO 10.4 on this computer has no Licensing API binding or samples for {DisplayName(language)}, " +
        $"so this language is unsupported here: missing {string.Join(", ", missing)}";

    // ------------------------------------------------------------------
    // vcxproj / csproj analysis

    private static string Ext(string rel) => Path.GetExtension(rel).ToLowerInvariant();

    /// <summary>
    /// Listed paths use '/' only; a file at the root has no '/', so the whole path is returned.
    /// </summary>
    private static string Name(string rel) => rel[(rel.LastIndexOf('/') + 1)..];

    /// <summary>
    /// Number of '/' separators: 0 for a root file and 1 for a/b.cs; used to prefer the shallowest
    /// project or build file.
    /// </summary>
    private static int Depth(string rel) => rel.Count(c => c == '/');

    /// <summary>Directory part of a relative path, or "" for files at the root.</summary>
    private static string DirectoryOf(string rel)
    {
        var i = rel.LastIndexOf('/');
        // Example: src/app/Main.java gives src/app.
        return i < 0 ? "" : rel[..i];
    }

    /// <summary>True when any of <paramref name="names"/> sits directly in <paramref name="directory"/>.</summary>
    private static bool HasFileIn(IReadOnlyList<string> files, string directory, params string[] names) =>
        files.Any(f => DirectoryOf(f).Equals(directory, StringComparison.OrdinalIgnoreCase)
                       && names.Contains(Name(f), StringComparer.OrdinalIgnoreCase));

    /// <summary>True when any folder of the relative path is a conventional test folder.</summary>
    private static bool IsInTestFolder(string rel)
    {
        // The last segment is the file name and is excluded, so tests/x.py matches but a root file
        // named tests does not.
        var parts = rel.Split('/');
        return parts.Take(parts.Length - 1).Any(TestFolders.Contains);
    }

    /// <summary>
    /// Returns 0 when the solution can't be read.
    /// </summary>
    private static int CountSolutionProjects(Context ctx, string solution)
    {
        var text = ctx.ReadText(solution);
        if (text == null)
        {
            return 0;
        }

        if (Ext(solution) == ".slnx")
        {
            // .slnx files are counted by a text match on each <Project Path= element, with no type
            // filter.
            return Regex.Matches(text, "<Project\\s+Path=").Count;
        }

        // Classic entries whose type GUID equals SolutionFolderType are not counted.
        return SolutionProject.Matches(text).Count(m =>
            !m.Groups["type"].Value.Equals(SolutionFolderType, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Decides C or C++ for one .vcxproj and collects its platforms and configurations. An
    /// unreadable or malformed file adds a warning and falls back to the source files beside it.
    /// Checks run in order: an explicit CompileAsCpp, then any C++ source item, then any .c item,
    /// else C++ by default.
    /// </summary>
    private static VcxInfo AnalyzeVcxproj(Context ctx, string rel, List<string> ambiguities)
    {
        var platforms = new List<string>();
        var configurations = new List<string>();
        var clCompiles = new List<string>();
        var compileAs = new List<string>();

        var doc = ctx.LoadXml(rel);
        if (doc?.Root == null)
        {
            ambiguities.Add($"{rel} could not be read as XML; the C or C++ choice is a guess from the source file extensions.");
        }
        else
        {
            foreach (var cfg in doc.Root.Descendants().Where(e => e.Name.LocalName == "ProjectConfiguration"))
            {
                // Platform and Configuration child elements take precedence; the Include
                // attribute, written Configuration|Platform such as Debug|x64, fills whichever is
                // missing.
                var platform = cfg.Elements().FirstOrDefault(e => e.Name.LocalName == "Platform")?.Value.Trim();
                var configuration = cfg.Elements().FirstOrDefault(e => e.Name.LocalName == "Configuration")?.Value.Trim();
                var include = (string?)cfg.Attribute("Include");

                if (platform == null && include != null && include.Contains('|'))
                {
                    // Text after the first '|': Debug|x64 gives x64, and the next step takes
                    // Debug.
                    platform = include[(include.IndexOf('|') + 1)..];
                }

                if (configuration == null && include != null && include.Contains('|'))
                {
                    configuration = include[..include.IndexOf('|')];
                }

                // Duplicates are dropped case-insensitively, keeping the first-seen spelling and
                // order.
                if (!string.IsNullOrEmpty(platform) && !platforms.Contains(platform, StringComparer.OrdinalIgnoreCase))
                {
                    platforms.Add(platform);
                }

                if (!string.IsNullOrEmpty(configuration) && !configurations.Contains(configuration, StringComparer.OrdinalIgnoreCase))
                {
                    configurations.Add(configuration);
                }
            }

            foreach (var item in doc.Root.Descendants().Where(e => e.Name.LocalName == "ClCompile"))
            {
                var include = (string?)item.Attribute("Include");
                if (!string.IsNullOrEmpty(include))
                {
                    clCompiles.Add(include);
                }
            }

            // CompileAs values from anywhere in the file; only CompileAsCpp changes the result, so
            // a CompileAsC setting leaves the decision to the file extensions.
            compileAs.AddRange(doc.Root.Descendants()
                .Where(e => e.Name.LocalName == "CompileAs")
                .Select(e => e.Value.Trim()));
        }

        if (clCompiles.Count == 0)
        {
            // No ClCompile items: fall back to the source files beside the project file.
            var directory = DirectoryOf(rel);
            // Only files directly in the project's folder, not its subfolders, and only C and C++
            // source extensions.
            clCompiles.AddRange(ctx.Files.Where(f =>
            {
                if (!DirectoryOf(f).Equals(directory, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var x = Ext(f);
                return x is ".c" or ".cpp" or ".cc" or ".cxx";
            }));
        }

        var name = Name(rel);
        ProjectLanguage language;
        string evidence;

        if (compileAs.Any(c => c.Equals("CompileAsCpp", StringComparison.OrdinalIgnoreCase)))
        {
            language = ProjectLanguage.Cpp;
            evidence = $"{name} sets CompileAs to C++ (CompileAsCpp)";
        }
        else if (clCompiles.Any(i => Ext(i) is ".cpp" or ".cc" or ".cxx"))
        {
            language = ProjectLanguage.Cpp;
            // At most three C++ file names are quoted as evidence.
            evidence = $"{name} compiles C++ source files ({string.Join(", ", clCompiles.Where(i => Ext(i) is ".cpp" or ".cc" or ".cxx").Take(3))})";
        }
        else if (clCompiles.Any(i => Ext(i) == ".c"))
        {
            language = ProjectLanguage.C;
            evidence = $"{name} compiles only .c source files";
        }
        else
        {
            // A project with no sources at all is taken as C++.
            language = ProjectLanguage.Cpp;
            evidence = $"{name} lists no source files; assuming C++";
        }

        return new VcxInfo(rel, language, evidence, platforms, configurations);
    }

    /// <summary>
    /// Maps a target framework to .NET Framework (4.x and older) or modern .NET (5 or later);
    /// null when it can't be told.
    /// </summary>
    private static ProjectLanguage? FamilyOf(string tfm, out bool uncertain)
    {
        // Starts false and is set only on the fall-through path at the end.
        uncertain = false;
        var lower = tfm.Trim().ToLowerInvariant();

        // A platform suffix after the first dash is removed before matching; a dash at position 0
        // is left in place.
        var dash = lower.IndexOf('-');
        if (dash > 0)
        {
            // net8.0-windows is still modern .NET.
            lower = lower[..dash];
        }

        // v-prefixed versions as in TargetFrameworkVersion: v4.7.2 has major 4 and is .NET
        // Framework, any major of 5 or more is modern .NET.
        var versioned = Regex.Match(lower, @"^v(\d+)\.(\d+)");
        if (versioned.Success)
        {
            return int.Parse(versioned.Groups[1].Value) <= 4
                ? ProjectLanguage.CSharpNetFramework
                : ProjectLanguage.CSharpModern;
        }

        // Undotted monikers of two or three digits, such as net48 or net472, are .NET Framework.
        if (Regex.IsMatch(lower, @"^net\d{2,3}$"))
        {
            return ProjectLanguage.CSharpNetFramework;
        }

        // Dotted monikers need a major of at least 5: net8.0 is modern, while net4.0 falls through
        // as uncertain.
        var modern = Regex.Match(lower, @"^net(\d+)\.(\d+)$");
        if (modern.Success && int.Parse(modern.Groups[1].Value) >= 5)
        {
            return ProjectLanguage.CSharpModern;
        }

        // netstandard*, netcoreapp* and unknown monikers can't be told apart here.
        uncertain = true;
        return null;
    }

    /// <summary>
    /// Same order Inspect uses for the chosen C# project but over every family; null for an empty
    /// list.
    /// </summary>
    private static CsInfo? PreferredCsproj(List<CsInfo> infos) =>
        infos.OrderByDescending(c => c.IsExecutable)
            .ThenBy(c => Depth(c.Path))
            .ThenBy(c => c.Path, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>
    /// Reads one .csproj for SDK style, output type and target frameworks, then maps the first
    /// framework to a C# family. TargetFramework and TargetFrameworks values are split on ';' and
    /// merged without duplicates; TargetFrameworkVersion is used only when they give nothing. A
    /// project with no framework is assumed modern when SDK-style and .NET Framework otherwise,
    /// with a note asking to confirm.
    /// </summary>
    private static CsInfo AnalyzeCsproj(Context ctx, string rel, List<string> ambiguities)
    {
        var name = Name(rel);
        var doc = ctx.LoadXml(rel);

        bool isSdkStyle = false;
        bool isExecutable = false;
        var frameworks = new List<string>();
        string? legacyVersion = null;

        if (doc?.Root == null)
        {
            ambiguities.Add($"{rel} could not be read as XML; the target framework is unknown.");
        }
        else
        {
            var root = doc.Root;
            // SDK style means an Sdk attribute on the root, or on an Import or Sdk element
            // anywhere in the file.
            isSdkStyle = root.Attribute("Sdk") != null
                         || root.Descendants().Any(e =>
                             (e.Name.LocalName is "Import" or "Sdk") && e.Attribute("Sdk") != null);

            // Every element is visited, including those in conditional groups, so frameworks from
            // all conditions are collected.
            foreach (var e in root.Descendants())
            {
                var value = e.Value.Trim();
                switch (e.Name.LocalName)
                {
                    case "TargetFramework" or "TargetFrameworks":
                        foreach (var part in value.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (!frameworks.Contains(part, StringComparer.OrdinalIgnoreCase))
                            {
                                frameworks.Add(part);
                            }
                        }

                        break;

                    case "TargetFrameworkVersion":
                        // Only the first TargetFrameworkVersion found is kept.
                        legacyVersion ??= value;
                        break;

                    case "OutputType":
                        // Any Exe or WinExe OutputType anywhere makes the project executable; |=
                        // keeps it true once set.
                        isExecutable |= value.Equals("Exe", StringComparison.OrdinalIgnoreCase)
                                        || value.Equals("WinExe", StringComparison.OrdinalIgnoreCase);
                        break;
                }
            }

            if (frameworks.Count == 0 && !string.IsNullOrEmpty(legacyVersion))
            {
                frameworks.Add(legacyVersion);
            }
        }

        string? note = null;
        var sdk = isSdkStyle ? "SDK-style" : "legacy";

        if (frameworks.Count == 0)
        {
            var assumed = isSdkStyle ? ProjectLanguage.CSharpModern : ProjectLanguage.CSharpNetFramework;
            note = $"{rel} has no TargetFramework; assuming {DisplayName(assumed)}, please confirm the target framework.";
            return new CsInfo(rel, assumed, $"{name}: {sdk}, target framework unknown", isSdkStyle, isExecutable, frameworks, note);
        }

        // Only the first framework sets the family. Example: net48;net8.0 gives .NET Framework,
        // and since net8.0 maps to the other family, a note says both are targeted.
        var family = FamilyOf(frameworks[0], out var certain);
        ProjectLanguage language;

        // An unknown family defaults to modern .NET; netstandard and netcoreapp get a note about
        // which runtime hosts them, anything else a note about an unrecognized moniker.
        if (family == null)
        {
            language = ProjectLanguage.CSharpModern;
            var lower = frameworks[0].ToLowerInvariant();
            note = lower.StartsWith("netstandard", StringComparison.Ordinal) || lower.StartsWith("netcoreapp", StringComparison.Ordinal)
                ? $"{rel} targets {frameworks[0]}, which could be used from either .NET Framework or modern .NET; " +
                  $"confirm which runtime hosts it. The inspection assumes {DisplayName(language)}."
                : $"{rel} has an unrecognized target framework ({frameworks[0]}); confirm it. The inspection assumes {DisplayName(language)}.";
        }
        else
        {
            language = family.Value;

            // Frameworks whose family can't be told are ignored here; only a known, different
            // family produces the note.
            if (frameworks.Skip(1).Select(f => FamilyOf(f, out _)).Any(f => f != null && f != language))
            {
                note = $"{rel} targets both .NET Framework and modern .NET ({string.Join(", ", frameworks)}); " +
                       $"the inspection assumes {DisplayName(language)}.";
            }
        }

        var framework = language == ProjectLanguage.CSharpNetFramework ? ".NET Framework" : "modern .NET";
        return new CsInfo(rel, language, $"{name}: {sdk}, target {string.Join(", ", frameworks)} ({framework})",
            isSdkStyle, isExecutable, frameworks, note);
    }

    /// <summary>
    /// Decides pytest or unittest from configuration files and test-file contents, and any pytest
    /// signal anywhere wins. Without one, a folder with no test_*.py or *_test.py file and no .py
    /// file in a test folder gets None; otherwise plain def test_ functions with no unittest import
    /// mean pytest, and every other case means unittest.
    /// </summary>
    private static PythonTestFramework DetectPythonTestFramework(Context ctx)
    {
        bool pytest = false, unittest = false, plainTests = false, anyTest = false;

        foreach (var rel in ctx.Files)
        {
            var name = Name(rel).ToLowerInvariant();

            if (name is "pytest.ini" or "conftest.py")
            {
                pytest = true;
            }

            // Configuration and requirements files are searched as plain text, so pytest mentioned
            // anywhere in them, even in a comment, counts; names like requirements-dev.txt match
            // too.
            if (name is "pyproject.toml" or "setup.cfg" or "setup.py" or "tox.ini" or "requirements.txt"
                || (name.StartsWith("requirements", StringComparison.Ordinal) && name.EndsWith(".txt", StringComparison.Ordinal)))
            {
                var text = ctx.ReadText(rel);
                if (text != null && text.Contains("pytest", StringComparison.OrdinalIgnoreCase))
                {
                    pytest = true;
                }
            }

            if (Ext(rel) != ".py")
            {
                continue;
            }

            // Only files named like tests are read; the name was lowered above, so Test_x.py
            // matches as well.
            if (name.StartsWith("test_", StringComparison.Ordinal) || name.EndsWith("_test.py", StringComparison.Ordinal))
            {
                anyTest = true;
                var text = ctx.ReadText(rel);
                if (text == null)
                {
                    continue;
                }

                if (Regex.IsMatch(text, @"^\s*(?:import|from)\s+pytest\b", RegexOptions.Multiline))
                {
                    pytest = true;
                }

                if (Regex.IsMatch(text, @"^\s*(?:import|from)\s+unittest\b", RegexOptions.Multiline))
                {
                    unittest = true;
                }

                // Anchored at the line start, so only top-level functions count, not test methods
                // indented inside classes.
                if (Regex.IsMatch(text, @"^def\s+test_", RegexOptions.Multiline))
                {
                    // Plain test functions are pytest-style even without a pytest import.
                    plainTests = true;
                }
            }
        }

        if (pytest)
        {
            return PythonTestFramework.Pytest;
        }

        // Python files in test folders count as tests here even when their names don't follow the
        // test_ pattern.
        if (!anyTest && !ctx.Files.Any(f => IsInTestFolder(f) && Ext(f) == ".py"))
        {
            return PythonTestFramework.None;
        }

        return !unittest && plainTests ? PythonTestFramework.Pytest : PythonTestFramework.Unittest;
    }

    // ------------------------------------------------------------------
    // Tests

    static readonly string[] CsTestPackages =
    {
        "xunit", "nunit", "mstest", "microsoft.visualstudio.testtools.unittesting",
        "microsoft.net.test.sdk"
    };

    /// <summary>
    /// A .csproj is a test project when a PackageReference, Reference or PackageVersion Include
    /// starts with an xunit, nunit or mstest name, and the first match in that order names the
    /// framework. Names are lowered first, so xunit.runner.visualstudio or NUnit3TestAdapter count.
    /// Unreadable XML or no references gives false.
    /// </summary>
    private static bool IsCsTestProject(Context ctx, string rel, out TestFramework framework)
    {
        framework = TestFramework.None;
        var doc = ctx.LoadXml(rel);
        if (doc?.Root == null)
        {
            return false;
        }

        var references = doc.Root.Descendants()
            .Where(e => e.Name.LocalName is "PackageReference" or "Reference" or "PackageVersion")
            .Select(e => ((string?)e.Attribute("Include") ?? "").Trim().ToLowerInvariant())
            .ToList();

        if (references.Count == 0)
        {
            return false;
        }

        if (references.Any(n => n.StartsWith("xunit", StringComparison.Ordinal)))
        {
            framework = TestFramework.XUnit;
        }
        else if (references.Any(n => n.StartsWith("nunit", StringComparison.Ordinal)))
        {
            framework = TestFramework.NUnit;
        }
        else if (references.Any(n => n.StartsWith("mstest", StringComparison.Ordinal)
                                     || n.StartsWith("microsoft.visualstudio.testtools.unittesting", StringComparison.Ordinal)))
        {
            framework = TestFramework.MSTest;
        }

        return framework != TestFramework.None;
    }

    /// <summary>
    /// A .vcxproj is a test project when its raw text names a known native test library or its file
    /// name without extension ends in test or tests, case-insensitively; CoreTests.vcxproj
    /// qualifies by name alone. A file that can't be read is never a test project.
    /// </summary>
    private static bool IsNativeTestProject(Context ctx, string rel)
    {
        var text = ctx.ReadText(rel);
        if (text == null)
        {
            return false;
        }

        var root = Path.GetFileNameWithoutExtension(rel);
        return NativeTestFrameworkText.IsMatch(text)
               || root.EndsWith("test", StringComparison.OrdinalIgnoreCase)
               || root.EndsWith("tests", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same SDK-style test as in AnalyzeCsproj, used here to pick the test projects that can be run
    /// directly.
    /// </summary>
    private static bool IsSdkStyleProject(Context ctx, string rel)
    {
        var doc = ctx.LoadXml(rel);
        return doc?.Root != null
               && (doc.Root.Attribute("Sdk") != null
                   || doc.Root.Descendants().Any(e =>
                       (e.Name.LocalName is "Import" or "Sdk") && e.Attribute("Sdk") != null));
    }

    /// <summary>
    /// Builds the TestSetup for the inspected language only; a null language gives Empty. C# and
    /// C/C++ rely on the test projects found in Inspect, Java on files under src/test/java plus a
    /// JUnit or TestNG signal, and Python on the framework from DetectPythonTestFramework.
    /// </summary>
    private static TestSetup DetectTests(
        Context ctx, ProjectLanguage? language, IReadOnlyList<string> testCsFiles,
        IReadOnlyList<string> testVcxFiles, PythonTestFramework pythonFramework,
        IReadOnlyList<string> pomFiles, IReadOnlyList<string> gradleFiles)
    {
        if (language == null)
        {
            return TestSetup.Empty;
        }

        switch (language.Value)
        {
            case ProjectLanguage.CSharpNetFramework:
            case ProjectLanguage.CSharpModern:
            {
                if (testCsFiles.Count == 0)
                {
                    return TestSetup.Empty;
                }

                // Every listed project passed IsCsTestProject in Inspect, so the first one listed
                // decides the framework.
                TestFramework framework = TestFramework.None;
                foreach (var rel in testCsFiles)
                {
                    if (IsCsTestProject(ctx, rel, out var found))
                    {
                        framework = found;
                        break;
                    }
                }

                var folders = testCsFiles.Select(DirectoryOf).Where(d => d.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Test sources are .cs files whose folder starts with a test project's folder,
                // skipping obj and bin paths, capped at MaxTestFiles in listing order. The match
                // is a plain prefix, so a test project at the root matches every .cs file.
                var files = ctx.Files.Where(f => Ext(f) == ".cs"
                                                  && testCsFiles.Any(p => DirectoryOf(f).StartsWith(DirectoryOf(p), StringComparison.OrdinalIgnoreCase)))
                    .Where(f => !f.Split('/').Any(s => s.Equals("obj", StringComparison.OrdinalIgnoreCase)
                                                       || s.Equals("bin", StringComparison.OrdinalIgnoreCase)))
                    .Take(MaxTestFiles)
                    .ToList();

                // Only SDK-style test projects are listed as runnable.
                return new TestSetup
                {
                    Framework = framework,
                    Projects = testCsFiles.ToList(),
                    RunnableProjects = testCsFiles.Where(p => IsSdkStyleProject(ctx, p)).ToList(),
                    Folders = folders,
                    Files = files
                };
            }

            case ProjectLanguage.C:
            case ProjectLanguage.Cpp:
            {
                if (testVcxFiles.Count == 0)
                {
                    return TestSetup.Empty;
                }

                var folders = testVcxFiles.Select(DirectoryOf).Where(d => d.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Same prefix rule with SourceScanner's C-family extensions; no bin or obj filter
                // applies here.
                var files = ctx.Files.Where(f => SourceScanner.CFamilyExtensions.Contains(Ext(f))
                                                  && testVcxFiles.Any(p => DirectoryOf(f).StartsWith(DirectoryOf(p), StringComparison.OrdinalIgnoreCase)))
                    .Take(MaxTestFiles)
                    .ToList();

                return new TestSetup
                {
                    Framework = TestFramework.NativeTestProject,
                    Projects = testVcxFiles.ToList(),
                    Folders = folders,
                    Files = files
                };
            }

            case ProjectLanguage.Java:
            {
                // Java test sources follow the Maven and Gradle layout; prefixing '/' lets a
                // src/test/java folder at the root match as well.
                var testFiles = ctx.Files
                    .Where(f => Ext(f) == ".java" && ("/" + f).Contains("/src/test/java/", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (testFiles.Count == 0)
                {
                    return TestSetup.Empty;
                }

                // Build files are joined and searched as text; an unreadable one adds an empty
                // string.
                string buildText = string.Join("\n", pomFiles.Concat(gradleFiles).Select(f => ctx.ReadText(f) ?? ""));
                bool testng = buildText.Contains("testng", StringComparison.OrdinalIgnoreCase)
                              || testFiles.Any(f => (ctx.ReadText(f) ?? "").Contains("org.testng", StringComparison.Ordinal));
                bool junit = buildText.Contains("junit", StringComparison.OrdinalIgnoreCase)
                             || testFiles.Any(f => (ctx.ReadText(f) ?? "").Contains("org.junit", StringComparison.Ordinal));

                if (!testng && !junit)
                {
                    return TestSetup.Empty;
                }

                // Each folder is the path up to and including the first src/test/java:
                // core/src/test/java/a/BTest.java gives core/src/test/java.
                var folders = testFiles
                    .Select(f => f[..(f.IndexOf("src/test/java", StringComparison.OrdinalIgnoreCase)
                                         + "src/test/java".Length)])
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // JUnit is chosen whenever any JUnit signal exists, even if TestNG is also
                // present.
                return new TestSetup
                {
                    Framework = junit ? TestFramework.JUnit : TestFramework.TestNG,
                    Folders = folders,
                    Files = testFiles.Take(MaxTestFiles).ToList()
                };
            }

            case ProjectLanguage.Python:
            {
                if (pythonFramework == PythonTestFramework.None)
                {
                    return TestSetup.Empty;
                }

                // Test files are picked by name only, including conftest.py, and
                // case-insensitively here.
                var testFiles = ctx.Files.Where(f => Ext(f) == ".py" &&
                                                     (Name(f).StartsWith("test_", StringComparison.OrdinalIgnoreCase)
                                                      || Name(f).EndsWith("_test.py", StringComparison.OrdinalIgnoreCase)
                                                      || Name(f).Equals("conftest.py", StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                var folders = testFiles.Select(DirectoryOf).Where(d => d.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                return new TestSetup
                {
                    Framework = pythonFramework == PythonTestFramework.Pytest
                        ? TestFramework.Pytest : TestFramework.Unittest,
                    Folders = folders,
                    Files = testFiles.Take(MaxTestFiles).ToList()
                };
            }
        }

        // Reached for a language value without a case above.
        return TestSetup.Empty;
    }

    // ------------------------------------------------------------------

    /// <summary>True when a folder of the relative path is the tool's own "garrino" folder.</summary>
    public static bool IsInGarrinoFolder(string relativePath)
    {
        // Backslashes are turned into '/' first so Windows-style paths split too; the file-name
        // segment is not checked.
        var parts = relativePath.Replace('\\', '/').Split('/');
        return parts.Take(parts.Length - 1).Any(s => s.Equals("garrino", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The trailing '/' makes this a whole-folder match, so Tests does not match Tests2/x.cs.
    /// </summary>
    private static bool IsInFolders(string relativePath, IReadOnlyList<string> folders) =>
        folders.Any(f => relativePath.StartsWith(f + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reads what an earlier run of this tool wrote (<c>garrino-integration.json</c>) together with
    /// the files that carry the tool's markers; null when there is no trace of an earlier run.
    /// </summary>
    private static EarlierIntegration? ReadEarlierIntegration(
        Context ctx, IReadOnlyList<string> files, List<string> markerFiles, List<string> reusedCodeFiles)
    {
        // The shallowest garrino-integration.json inside a garrino folder is the manifest; a file
        // with that name anywhere else is ignored.
        var path = files.Where(f => Name(f).Equals("garrino-integration.json", StringComparison.OrdinalIgnoreCase)
                                    && IsInGarrinoFolder(f))
            .OrderBy(Depth)
            .ThenBy(f => f, StringComparer.Ordinal)
            .FirstOrDefault();

        IntegrationManifest? manifest = null;
        string? problem = null;

        // A read or parse failure keeps the path and records the problem instead of throwing.
        if (path != null)
        {
            var text = ctx.ReadText(path);
            if (text == null)
            {
                problem = "The manifest could not be read.";
            }
            else if (!IntegrationManifest.TryParse(text, out manifest, out problem))
            {
                manifest = null;
            }
        }

        // Null only when there is no manifest file and both file lists are empty; a manifest that
        // fails to parse still yields a result.
        if (path == null && markerFiles.Count == 0 && reusedCodeFiles.Count == 0)
        {
            return null;
        }

        return new EarlierIntegration
        {
            ManifestPath = path,
            ManifestProblem = problem,
            Manifest = manifest,
            MarkerFiles = markerFiles,
            ReusedCodeFiles = reusedCodeFiles
        };
    }

    /// <summary>Lists the project files and reads their text, caching what is read through <see cref="ReadText"/>.</summary>
    private sealed class Context
    {
        private readonly string _root;
        /// <summary>
        /// Cache keyed by relative path, case-insensitively; a null value records a file that could
        /// not be read, so it is not tried again.
        /// </summary>
        private readonly Dictionary<string, string?> _text = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Paths relative to the root with '/' separators, depth-first, with each folder's files
        /// before its subfolders.
        /// </summary>
        public List<string> Files { get; } = new();

        public Context(string root) => _root = root;

        public bool Truncated { get; private set; }

        /// <summary>Lists the folder, skipping build output, dependency and VCS folders and reparse points.</summary>
        public void Enumerate()
        {
            // An explicit stack instead of recursion; entries are sorted ordinally so an unchanged
            // tree lists the same way on every run.
            var pending = new Stack<string>();
            pending.Push(_root);

            while (pending.Count > 0)
            {
                var dir = pending.Pop();

                string[] entries;
                string[] folders;
                try
                {
                    entries = Directory.GetFiles(dir);
                    folders = Directory.GetDirectories(dir);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // An unreadable folder is skipped together with everything under it.
                    continue;
                }

                Array.Sort(entries, StringComparer.Ordinal);
                Array.Sort(folders, StringComparer.Ordinal);

                foreach (var file in entries)
                {
                    // The cap is checked before each add, so at most MaxFiles paths are kept and
                    // the walk stops at once.
                    if (Files.Count >= ProjectInspector.MaxFiles)
                    {
                        Truncated = true;
                        return;
                    }

                    Files.Add(Path.GetRelativePath(_root, file).Replace('\\', '/'));
                }

                // Pushed in reverse so the subfolders are popped in ordinal order.
                for (int i = folders.Length - 1; i >= 0; i--)
                {
                    var sub = folders[i];
                    var name = Path.GetFileName(sub);

                    if (ProjectInspector.SkippedFolders.Contains(name))
                    {
                        continue;
                    }

                    try
                    {
                        var info = new DirectoryInfo(sub);
                        // Symbolic links and junctions are not followed, which also keeps the walk
                        // from revisiting folders.
                        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        {
                            continue;
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        continue;
                    }

                    pending.Push(sub);
                }
            }
        }

        /// <summary>
        /// Public reads always go through the cache.
        /// </summary>
        public string? ReadText(string rel) => ReadText(rel, cache: true);

        /// <summary>
        /// With cache false a cached value is still returned when present, but a fresh result is
        /// not stored.
        /// </summary>
        private string? ReadText(string rel, bool cache)
        {
            if (_text.TryGetValue(rel, out var cached))
            {
                return cached;
            }

            string? text = null;
            try
            {
                var full = Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar));
                var info = new FileInfo(full);
                // Missing or oversized files leave text null.
                if (info.Exists && info.Length <= ProjectInspector.MaxContentBytes)
                {
                    // Shared access lets the read succeed while another program has the file open
                    // for writing or deletion.
                    using var stream = new FileStream(full, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    // Defaults to UTF-8 without a byte order mark; the true flag lets a byte order
                    // mark in the file select its encoding.
                    using var reader = new StreamReader(stream, new UTF8Encoding(false), true);
                    text = reader.ReadToEnd();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                text = null;
            }

            if (cache)
            {
                _text[rel] = text;
            }

            return text;
        }

        public string[]? ReadLines(string rel)
        {
            var text = ReadText(rel, cache: false);
            // CRLF and lone CR are both turned into LF before splitting, so line numbering is the
            // same for every line-ending style; a trailing newline yields a final empty entry.
            return text?.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        /// <summary>
        /// Only the text is cached, not the parsed tree; each call builds a new document and
        /// returns null for unreadable or malformed XML.
        /// </summary>
        public XDocument? LoadXml(string rel)
        {
            var text = ReadText(rel);
            if (text == null)
            {
                return null;
            }

            try
            {
                return XDocument.Parse(text);
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }
    }
}
