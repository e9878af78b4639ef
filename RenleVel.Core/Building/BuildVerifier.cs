using System.Text;
using System.Text.RegularExpressions;
using RenleVel.Core.Inspection;
using RenleVel.Core.Security;

namespace RenleVel.Core.Building;

/// <summary>
/// Runs the chosen project's own build and test suite where there is one.
/// Rules: steps run with an argument <i>vector</i> (no command strings, no shell), in File Scope, with a timeout,
/// and the working output is tailed to the last 200 lines and passes through <see cref="SecretRedactor"/>.
/// A result that could not be verified says so, never softening to success.
///
/// Two tiers: <c>FullBuild</c> when the project's real build system ran (MSBuild/msbuild for C++,
/// dotnet/MSBuild for .NET, mvn/gradle for Java); <c>PartialCheck</c> when only compile/import/py_compile-class
/// checks ran and the build-system build was NOT exercised; <c>NotAvailable</c> when nothing could run.
/// Maven/Gradle builds run in place.
///
/// When the project has a test suite and the test gear is installed, the suite is run as well and the run's
/// own numbers are reported (<see cref="TestOutputParser"/>): Maven/Gradle tests run as part of the build,
/// dotnet test / MSBuild project-targeted test projects run next, Python unittest/pytest run after the checks.
/// Only a successful run of the tests earns Passed; "no cases matched" is reported, not treated as a pass.
/// </summary>
public sealed class BuildVerifier
{
    /// <summary>Hard timeout per build step; the desktop app may lower it per run (the app's tool-process policy wins).</summary>
    public static readonly TimeSpan DefaultStepTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Ambient per-run state. Published per Verify call through a thread-static, so every nested step can check
    /// the caller's cancellation token and report live progress without threading extra parameters through
    /// dozens of step methods.
    /// </summary>
    [ThreadStatic]
    private static RunContext? t_context;

    /// <summary>
    /// Finish and WithTests search only this tail for a first error line, so an error printed more
    /// than 200 lines before the end adds no detail.
    /// </summary>
    public const int MaxOutputLines = 200;

    /// <summary>
    /// Names are matched at any depth and case-insensitively. Virtual environments, build output
    /// and caches are never py_compiled.
    /// </summary>
    private static readonly HashSet<string> PythonSkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "venv", ".venv", "build", "dist", "__pycache__", ".git", "node_modules", "site-packages", ".tox", ".idea", ".vs"
    };

    private static readonly HashSet<string> JavaSkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "target", "build", "out", ".gradle", "bin", "obj", ".git", "node_modules", ".idea"
    };

    private readonly IProcessRunner _runner;
    private readonly ToolLocator _tools;
    private readonly SecretRedactor? _redactor;
    private readonly string? _garrinoRoot;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// With no redactor, step output and command lines are kept unredacted. garrinoRoot is used
    /// only when looking for javac.
    /// </summary>
    public BuildVerifier(IProcessRunner runner, ToolLocator tools, SecretRedactor? redactor = null,
        string? garrinoRoot = null, TimeSpan? stepTimeout = null)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _tools = tools ?? throw new ArgumentNullException(nameof(tools));
        _redactor = redactor;
        _garrinoRoot = garrinoRoot;
        _timeout = stepTimeout ?? DefaultStepTimeout;
    }

    /// <summary>
    /// <param name="ct">Stops the run at the next step boundary; a stop mid-run throws
    /// <see cref="OperationCanceledException"/>.</param>
    /// <param name="onStep">Called once when each build/check/test step begins.</param>
    /// </summary>
    public BuildResult Verify(ProjectInspection inspection, IReadOnlyList<string> changedPythonModules, CancellationToken ct = default, Action<BuildStepStart>? onStep = null)
    {
        ArgumentNullException.ThrowIfNull(inspection);
        changedPythonModules ??= Array.Empty<string>();
        // The context is thread-static: only steps run on this thread during this call see the
        // token and the callback. It is cleared in finally even when a step throws.
        t_context = new RunContext(ct, onStep);
        try
        {
            // A token that is already stopped throws before any tool is looked up or run.
            ct.ThrowIfCancellationRequested();
            return VerifyCore(inspection, changedPythonModules);
        }
        finally
        {
            t_context = null;
        }
    }

    private BuildResult VerifyCore(ProjectInspection inspection, IReadOnlyList<string> changedPythonModules)
    {
        if (!inspection.Exists)
        {
            return NotAvailable("The project folder does not exist.");
        }

        return inspection.BuildSystem switch
        {
            BuildSystem.MsBuildCpp => VerifyMsBuildCpp(inspection),
            BuildSystem.DotNetSdk => VerifyDotNetSdk(inspection),
            BuildSystem.MsBuildLegacyDotNet => VerifyLegacyDotNet(inspection),
            BuildSystem.Maven => VerifyJava(inspection, maven: true),
            BuildSystem.Gradle => VerifyJava(inspection, maven: false),
            BuildSystem.PythonNone => VerifyPython(inspection, changedPythonModules),
            _ => NotAvailable("The project has no build system the pilot can run.")
        };
    }

    /// <summary>
    /// C++/MQL/DLL: MSBuild against the single .sln or .vcxproj, Release|x64 (or the platform the
    /// project defines). When there is no single solution, each test project is then built the same way.
    /// </summary>
    private BuildResult VerifyMsBuildCpp(ProjectInspection inspection)
    {
        var msbuild = _tools.FindMsBuild();
        if (msbuild is null)
        {
            return NotAvailable("MSBuild was not found. Install Visual Studio Build Tools or set [tools] msbuild_path in the settings file, then build the project to confirm.");
        }

        // Only exactly one .sln is built; with none or several, the inspection's BuildFile is
        // built instead.
        var buildTarget = inspection.SolutionFiles.Count == 1 ? inspection.SolutionFiles[0] : inspection.BuildFile;
        if (buildTarget is null)
        {
            return NotAvailable("The project has no .vcxproj or .sln file to build.");
        }

        var buildTargetFullPath = FullPath(inspection, buildTarget);
        // x64 wins when listed in any case, otherwise the first listed platform, otherwise x64.
        // For example, ["Win32", "ARM64"] gives "Win32".
        var platform = inspection.VcxPlatforms.Any(p => p.Equals("x64", StringComparison.OrdinalIgnoreCase))
            ? "x64"
            : inspection.VcxPlatforms.FirstOrDefault() ?? "x64";
        // A solution may name its 32-bit configurations x86 rather than Win32: building "Release|Win32" against
        // it fails with "no configuration named Release|Win32" even though the code is fine. Use the
        // solution's x86 configuration in that one case.
        if (platform.Equals("Win32", StringComparison.OrdinalIgnoreCase)
            && buildTarget.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)
            && File.Exists(buildTargetFullPath))
        {
            var sln = File.ReadAllText(buildTargetFullPath);
            // Only a solution with x86 entries and no Win32 entries switches; one listing both
            // keeps Win32.
            if (!Regex.IsMatch(sln, @"\|Win32\s*=") && Regex.IsMatch(sln, @"\|x86\s*="))
            {
                platform = "x86";
            }
        }

        var arguments = new[]
        {
            buildTargetFullPath,
            "/p:Configuration=Release",
            "/p:Platform=" + platform,
            "/m", "/nologo", "/v:minimal"
        };
        var step = Run("Build with MSBuild", msbuild, arguments, inspection.SourceFolder);
        var build = Finish(new[] { step }, BuildKind.FullBuild,
            $"Built {Path.GetFileName(buildTarget)} with MSBuild (Release|{platform}).",
            $"The MSBuild build of {Path.GetFileName(buildTarget)} (Release|{platform}) failed");
        // A failed build returns before any test work, and without a test suite the build result
        // stands as it is.
        if (!build.Succeeded || !inspection.Tests.Exists)
        {
            return build;
        }

        var steps = new List<BuildStep>(build.Steps);
        if (inspection.SolutionFiles.Count != 1)
        {
            foreach (var testProject in inspection.Tests.Projects)
            {
                // An .sln target builds every project in it (the test projects included) when the solution itself was built.
                var toolsStep = Run("Build the test project " + Path.GetFileName(testProject) + " with MSBuild", msbuild,
                    new[] { FullPath(inspection, testProject), "/p:Configuration=Release", "/p:Platform=" + platform, "/m", "/nologo", "/v:minimal" }, inspection.SourceFolder);
                steps.Add(toolsStep);
                // The first test project that fails to build ends the run, and later test projects
                // are not built.
                if (!toolsStep.IsSuccess())
                {
                    // A failing step is in the list, so Finish takes its failure branch and the
                    // empty success summary is never used.
                    return Finish(steps, BuildKind.FullBuild, "",
                        $"The MSBuild build of the test project {Path.GetFileName(testProject)} (Release|{platform}) failed");
                }
            }
        }

        // Test projects are built but not run for C++, so the result says NotRun, never Passed.
        return WithTests(build, steps, TestSummary.NotRun("tests not run in the pilot"));
    }

    /// <summary>
    /// Folds a test run's result into a successful build and its steps. Tests that fail fail the whole
    /// verification (a regression is a failure, never a pass); a run the tool could not
    /// report on is noted, not invented.
    /// </summary>
    private static BuildResult WithTests(BuildResult build, IReadOnlyList<BuildStep> steps, TestSummary tests)
    {
        var testLine = tests.Describe();
        if (tests.Outcome == TestOutcome.Failed)
        {
            // No failing step, for example counts that say Failed after an exit code of 0, simply
            // leaves the detail empty.
            var failedStep = steps.LastOrDefault(s => !s.IsSuccess());
            var firstOutputLine = failedStep?.OutputTail.Split('\n').FirstOrDefault(l =>
                Regex.IsMatch(l, @"\bFailed\b|\berror\b|\bFAILED\b|Assertion|Traceback", RegexOptions.IgnoreCase));
            var detail = string.IsNullOrWhiteSpace(firstOutputLine) ? "" : " First problem: " + Truncate(firstOutputLine.Trim(), 240);
            return new BuildResult
            {
                Succeeded = false,
                Kind = build.Kind,
                Steps = steps,
                Summary = $"{build.Summary} The project's tests failed: {testLine}.{detail}".Trim(),
                Tests = tests
            };
        }

        return new BuildResult
        {
            Succeeded = true,
            Kind = build.Kind,
            Steps = steps,
            Summary = testLine.Length == 0 ? build.Summary : (build.Summary + " Tests: " + testLine + ".").Trim(),
            Tests = tests
        };
    }

    /// <summary>
    /// SDK-style .NET: dotnet build the single .csproj in Release. When it has a test project, dotnet test runs
    /// next; the numbers come from its console lines, plus the test host's TRX report when the gear wrote one.
    /// </summary>
    private BuildResult VerifyDotNetSdk(ProjectInspection inspection)
    {
        var dotnet = _tools.FindDotnet();
        if (dotnet is null)
        {
            return NotAvailable("The dotnet command was not found. Install the .NET SDK, then build the project to confirm.");
        }

        if (inspection.BuildFile is null)
        {
            return NotAvailable("The project has no .csproj file to build.");
        }

        var buildPath = FullPath(inspection, inspection.BuildFile);
        var step = Run("Build with dotnet", dotnet,
            new[] { "build", buildPath, "-c", "Release", "--nologo", "-v", "minimal" }, inspection.SourceFolder);
        var build = Finish(new[] { step }, BuildKind.FullBuild,
            "Built " + Path.GetFileName(inspection.BuildFile) + " with dotnet build (Release).",
            "dotnet build of " + Path.GetFileName(inspection.BuildFile) + " failed");
        if (!build.Succeeded || !inspection.Tests.Exists)
        {
            return build;
        }

        return RunDotnetTests(inspection, dotnet, build);
    }

    /// <summary>
    /// Runs the SDK test projects (dotnet test) into a fresh TRX directory and folds the counts in. A test
    /// project that is not SDK-style cannot be run this way and is noted rather than half-run.
    /// </summary>
    private BuildResult RunDotnetTests(ProjectInspection inspection, string dotnet, BuildResult build)
    {
        // With no SDK-style test project, nothing is run and a successful build keeps Succeeded
        // with a NotRun note.
        var runnable = inspection.Tests.RunnableProjects;
        if (runnable.Count == 0)
        {
            return WithTests(build, build.Steps, TestSummary.NotRun(
                "tests not run (the test project is not an SDK-style project that dotnet test can run)"));
        }

        var steps = new List<BuildStep>(build.Steps);
        var combined = TestSummary.None;
        foreach (var test in runnable)
        {
            // Each test project gets its own fresh folder, so a TRX report from another project or
            // an earlier run is never counted as this one's.
            var trxDir = Path.Combine(Path.GetTempPath(), "ldka-trx-" + Guid.NewGuid().ToString("N")[..10]);
            Directory.CreateDirectory(trxDir);
            try
            {
                var args = new[]
                {
                    "test", FullPath(inspection, test), "-c", "Release", "--nologo", "-v", "minimal",
                    "--logger", "trx;LogFileName=ldka.trx", "--results-directory", trxDir
                };
                var step = Run("Run the tests of " + Path.GetFileName(test) + " with dotnet test", dotnet, args, inspection.SourceFolder);
                steps.Add(step);

                TestSummary? parsed = null;
                try
                {
                    var trxTexts = Directory.EnumerateFiles(trxDir, "*.trx").Select(File.ReadAllText).ToList();
                    parsed = TestOutputParser.ParseTrx(trxTexts);
                }
                // A test host with no write access, a file vanishing mid-scan: "no TRX report" just means the
                // counts come from dotnet's console at its own verbosity.
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

                // The console output is parsed only when no summary came from a TRX report.
                parsed ??= TestOutputParser.ParseDotnetConsole(step.OutputTail);
                if (!step.IsSuccess())
                {
                    // "Tests failed" must never be contradicted by a "Passed" badge from counts the failed run produced.
                    parsed = parsed is { Outcome: TestOutcome.Failed }
                        ? parsed
                        : new TestSummary
                        {
                            Outcome = TestOutcome.Failed, Passed = parsed?.Passed ?? 0, Skipped = parsed?.Skipped ?? 0,
                            SkippedTests = parsed?.SkippedTests ?? Array.Empty<SkippedTest>(),
                            Note = step.TimedOut ? "dotnet test did not finish in time and was stopped" : $"dotnet test failed (exit code {step.ExitCode}) before it could report the tests"
                        };
                }

                // A run dotnet test reported no counts for and that succeeded.
                parsed ??= new TestSummary { Outcome = TestOutcome.Passed, Note = "the tests passed (the test run gave no counts)" };
                // Counts from every test project are added into one summary, starting from
                // TestSummary.None.
                combined = TestSummary.Add(combined, parsed);
            }
            finally
            {
                try { Directory.Delete(trxDir, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // cleanup only: a busy temp folder is left behind, no verdict at stake
            }
        }

        return WithTests(build, steps, combined);
    }

    /// <summary>
    /// Non-SDK .NET project: MSBuild build with /restore in Release, then dotnet test on the SDK-style test
    /// projects when there are any and dotnet is found.
    /// </summary>
    private BuildResult VerifyLegacyDotNet(ProjectInspection inspection)
    {
        var msbuild = _tools.FindMsBuild();
        if (msbuild is null)
        {
            return NotAvailable("MSBuild was not found. Install Visual Studio Build Tools or set [tools] msbuild_path in the settings file, then build the project to confirm.");
        }

        if (inspection.BuildFile is null)
        {
            return NotAvailable("The project has no .csproj file to build.");
        }

        var buildPath = FullPath(inspection, inspection.BuildFile);
        var step = Run("Build with MSBuild", msbuild,
            new[] { buildPath, "/restore", "/p:Configuration=Release", "/nologo", "/v:minimal" }, inspection.SourceFolder);
        var build = Finish(new[] { step }, BuildKind.FullBuild, "Built " + Path.GetFileName(inspection.BuildFile) + " with MSBuild (Release).",
            "The MSBuild build of " + Path.GetFileName(inspection.BuildFile) + " failed");
        if (!build.Succeeded || !inspection.Tests.Exists)
        {
            return build;
        }

        var dotnet = _tools.FindDotnet();
        // A missing dotnet does not fail the verification: the MSBuild result stands and the tests
        // are noted as not run.
        if (dotnet is null || inspection.Tests.RunnableProjects.Count == 0)
        {
            return WithTests(build, build.Steps,
                TestSummary.NotRun("tests not run (no SDK-style test project, or dotnet was not found)"));
        }

        return RunDotnetTests(inspection, dotnet, build);
    }

    /// <summary>
    /// Java: builds with Maven/Gradle where found; otherwise compiles with javac only into a temporary folder.
    /// </summary>
    private BuildResult VerifyJava(ProjectInspection inspection, bool maven)
    {
        // Maven and Gradle run in the build file's folder; with no build file, or no parent
        // folder, the source folder is used.
        var buildFolder = inspection.BuildFile is { } buildFile
            ? Path.GetDirectoryName(FullPath(inspection, buildFile)) ?? inspection.SourceFolder
            : inspection.SourceFolder;
        var toolName = maven
            ? _tools.FindMaven(new[] { buildFolder, inspection.SourceFolder })
            : _tools.FindGradle(new[] { buildFolder, inspection.SourceFolder });
        if (toolName is not null)
        {
            IReadOnlyDictionary<string, string>? env = null;
            // JAVA_HOME is overridden only when one is configured; otherwise no environment
            // override is passed.
            if (_tools.ConfiguredJavaHome.Length > 0)
            {
                env = new Dictionary<string, string> { ["JAVA_HOME"] = _tools.ConfiguredJavaHome };
            }

            var toolLabel = maven ? "Maven" : "Gradle";
            // Reports older than this, left in target/ or build/ by earlier builds, are ignored.
            // The two-second margin keeps a report written right as the build began.
            var buildStarted = DateTime.UtcNow.AddSeconds(-2); // report files dated at/after this moment are from this run
            var buildStep = Run("Build with " + toolLabel, toolName,
                maven ? new[] { "-B", "package" } : new[] { "build" }, buildFolder, env);
            var build = Finish(new[] { buildStep }, BuildKind.FullBuild, $"Built the project with {toolLabel} ({Path.GetFileName(toolName)}).",
                "The " + toolLabel + " build failed");
            // With no test suite the build result is returned whether or not it succeeded.
            if (!inspection.Tests.Exists)
            {
                return build;
            }

            // The gear ran the suite during the build (surefire / gradle test): the console lines are not
            // machine-readable, the JUnit XML reports are.
            var fromReports = TestOutputParser.ParseJUnitXml(JUnitReports(buildFolder, buildStarted));
            if (fromReports is null)
            {
                // When no report is found, a failed build stays as it is, with no test note added.
                return build.Succeeded
                    ? WithTests(build, build.Steps, TestSummary.NotRun("tests ran as part of the " + toolLabel + " build, but no test report was found"))
                    : build;
            }

            // Failed tests are folded in even when the build failed, so the summary names the test
            // failures.
            if (fromReports.Outcome == TestOutcome.Failed)
            {
                return WithTests(build, build.Steps, fromReports);
            }

            // Passing reports never turn a failed build into a success.
            return build.Succeeded ? WithTests(build, build.Steps, fromReports) : build;
        }

        var java = _tools.FindJavac(_garrinoRoot);
        if (java is null)
        {
            return NotAvailable("Neither Maven/Gradle nor javac was found, so nothing was compiled. Install a JDK or set [tools] java_home in the settings file, then build the project to confirm.");
        }

        var sources = JavaSources(buildFolder, inspection.SourceFolder);
        if (sources.Count == 0)
        {
            return NotAvailable("No Java source files were found to compile.");
        }

        // The jars in the project's garrino/ and lib/ folders are on the compile classpath.
        var classpath = new List<string>();
        // Distinct keeps the same folder from adding its jars twice when the build folder is the
        // source folder.
        foreach (var folder in new[] { buildFolder, inspection.SourceFolder }.Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            foreach (var garrinoToolsFolder in new[] { "garrino", "lib" })
            {
                var garrinoFolder = Path.Combine(folder, garrinoToolsFolder);
                if (Directory.Exists(garrinoFolder))
                {
                    // The jars are sorted so the classpath is the same from run to run.
                    classpath.AddRange(Directory.EnumerateFiles(garrinoFolder, "*.jar").OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
                }
            }
        }

        // Classes compile into a temporary folder, so the project folder gets no .class files;
        // finally deletes the folder, the source list included.
        var javacOut = Path.Combine(Path.GetTempPath(), "ldka-javac-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(javacOut);
        string? sourceList = null;
        try
        {
            var javacArguments = new List<string> { "-encoding", "UTF-8", "-d", javacOut };
            if (classpath.Count > 0)
            {
                javacArguments.Add("-cp");
                javacArguments.Add(string.Join(Path.PathSeparator, classpath.Distinct(StringComparer.OrdinalIgnoreCase)));
            }

            // CreateProcess caps the raw command line at 32,767 chars; one @file keeps a many-file project's compile
            // out of that limit.
            if (sources.Sum(s => s.Length + 3) + javacArguments.Sum(a => a.Length + 3) > 20000)
            {
                sourceList = Path.Combine(javacOut, "sources.txt");
                // Paths are quoted so spaces stay inside one argument. Backslashes become forward
                // slashes because javac reads a backslash in a quoted @file entry as an escape.
                File.WriteAllLines(sourceList, sources.Select(s => "\"" + s.Replace("\\", "/") + "\""));
                javacArguments.Add("@" + sourceList);
            }
            else
            {
                javacArguments.AddRange(sources);
            }

            var buildStep = Run("Compile with javac", java, javacArguments, buildFolder);
            // The suffix repeats the notice on failure, so a failed compile also says the build
            // system never ran.
            var build = Finish(new[] { buildStep }, BuildKind.PartialCheck,
                "Maven/Gradle not found: compiled with javac only; build with your build system to confirm.",
                "The javac compile failed",
                " Maven/Gradle not found: compiled with javac only; build with your build system to confirm.");
            if (!build.Succeeded || !inspection.Tests.Exists)
            {
                return build;
            }

            // A compile gear is installed but the build/test gear is not: the tests are not run, and a success is
            // never claimed for what this machine could not run.
            return WithTests(build, build.Steps, TestSummary.NotRun("tests not run (no Maven/Gradle)"));
        }
        finally
        {
            try { Directory.Delete(javacOut, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // cleanup only: a busy temp folder is left behind, no verdict at stake
        }
    }

    /// <summary>
    /// JUnit XML reports (TEST-*.xml) under the build folder produced at or after <paramref name="since"/> - the
    /// Maven surefire-reports and Gradle test-results folders.
    /// </summary>
    private static List<string> JUnitReports(string buildFolder, DateTime since)
    {
        var reports = new List<string>();
        try
        {
            // An I/O error part way through returns the reports read so far.
            foreach (var file in Directory.EnumerateFiles(buildFolder, "TEST-*.xml", SearchOption.AllDirectories))
            {
                var normalized = file.Replace('\\', '/');
                // Only TEST-*.xml files under surefire-reports or test-results count; others with
                // that name are ignored.
                if ((normalized.Contains("/surefire-reports/", StringComparison.OrdinalIgnoreCase)
                    || normalized.Contains("/test-results/", StringComparison.OrdinalIgnoreCase))
                    && File.GetLastWriteTimeUtc(file) >= since)
                {
                    reports.Add(File.ReadAllText(file));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        return reports;
    }

    private static List<string> JavaSources(string buildFolder, string sourceFolder)
    {
        // A non-empty src/main/java takes priority, and vendor code is added only in that case.
        // Otherwise the whole build folder is walked.
        var mainJava = Path.Combine(buildFolder, "src", "main", "java");
        if (Directory.Exists(mainJava))
        {
            var main = Directory.EnumerateFiles(mainJava, "*.java", SearchOption.AllDirectories)
                .OrderBy(f => f, StringComparer.Ordinal).ToList();
            if (main.Count > 0)
            {
                var vendorCode = Path.Combine(buildFolder, "garrino", "vendor-code");
                if (Directory.Exists(vendorCode))
                {
                    main.AddRange(Directory.EnumerateFiles(vendorCode, "*.java", SearchOption.AllDirectories)
                        .OrderBy(f => f, StringComparer.Ordinal));
                }

                return main;
            }
        }

        return Walk(buildFolder, JavaSkippedFolders, "*.java");
    }

    /// <summary>Files matching <paramref name="pattern"/> under <paramref name="root"/>, skipping the given folder names, in ordinal order.</summary>
    private static List<string> Walk(string root, HashSet<string> skipped, string pattern)
    {
        var files = new List<string>();
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var folder = pending.Pop();
            try
            {
                // The suffix is checked again because the wildcard match can return names whose
                // extension only begins with the pattern's.
                files.AddRange(Directory.GetFiles(folder, pattern)
                    .Where(f => f.EndsWith(pattern[1..], StringComparison.OrdinalIgnoreCase)));
                foreach (var subFolder in Directory.GetDirectories(folder))
                {
                    if (!skipped.Contains(Path.GetFileName(subFolder)))
                    {
                        pending.Push(subFolder);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // The stack order depends on the file system, so an ordinal sort gives a stable order for
        // batches and steps.
        return files.OrderBy(f => f, StringComparer.Ordinal).ToList();
    }

    private BuildResult VerifyPython(ProjectInspection inspection, IReadOnlyList<string> changedModules)
    {
        var python = _tools.FindPython();
        if (python is null)
        {
            return NotAvailable("Python was not found. Install Python or set [tools] python_path in the settings file, then run the project's checks to confirm.");
        }

        var root = inspection.SourceFolder;
        // Bytecode goes to a shared temporary prefix, so py_compile and the imports write no
        // __pycache__ into the project.
        var pycachePrefix = Path.Combine(Path.GetTempPath(), "ldka-pycache");
        var pythonPath = root;
        // In a src layout, both the root and src/ are importable.
        if (Directory.Exists(Path.Combine(root, "src")))
        {
            pythonPath = pythonPath + Path.PathSeparator + Path.Combine(root, "src");
        }

        var env = new Dictionary<string, string>
        {
            ["PYTHONPATH"] = pythonPath,
            ["PYTHONPYCACHEPREFIX"] = pycachePrefix,
            ["PYTHONIOENCODING"] = "utf-8"
        };

        var steps = new List<BuildStep>();
        var skipped = new List<string>();

        // py_compile over all the project's own .py files, 100 at a time.
        var files = Walk(root, PythonSkippedFolders, "*.py");
        // The files are checked in batches of 100; for example, 250 files give steps of 100, 100
        // and 50. The first failing batch stops the run, and later batches are not compiled.
        for (var i = 0; i < files.Count; i += 100)
        {
            var args = python.PrefixArguments.Concat(new[] { "-m", "py_compile" })
                .Concat(files.Skip(i).Take(100)).ToList();
            // Min(files.Count, i + 100) - i is the size of this batch: 50 for the last one above.
            steps.Add(Run($"Compile {Math.Min(files.Count, i + 100) - i} Python file(s) (py_compile)", python.Exe, args, root, env));
            if (!steps[^1].IsSuccess())
            {
                return Finish(steps, BuildKind.PartialCheck, "", "Python syntax check (py_compile) failed");
            }
        }

        // Importing each module the step names exercises definition-level errors too; the active interpreter decides which imports resolve.
        foreach (var module in ModuleNames(changedModules, root))
        {
            var args = python.PrefixArguments.Concat(new[] { "-c", "import " + module }).ToList();
            steps.Add(Run("Import " + module, python.Exe, args, root, env));
            if (!steps[^1].IsSuccess())
            {
                return Finish(steps, BuildKind.PartialCheck, "", "Importing the module " + module + " failed");
            }
        }

        // The project's own tests, when there are any: the checks above say the code imports and compiles, the
        // tests say it behaves the way the project's tests say it behaves.
        var tests = TestSummary.None;
        switch (inspection.PythonTestFramework)
        {
            case PythonTestFramework.Unittest:
            {
                var args = python.PrefixArguments.Concat(new[] { "-m", "unittest", "discover" }).ToList();
                // When there is no tests/ folder, discover uses its own default start folder.
                if (Directory.Exists(Path.Combine(root, "tests")))
                {
                    args.Add("-s");
                    args.Add("tests");
                }

                args.Add("-v");
                steps.Add(Run("Run the unittest tests", python.Exe, args, root, env));
                tests = TestsOfPythonStep(steps[^1], TestOutputParser.ParseUnittest(steps[^1].OutputTail));
                if (!steps[^1].IsSuccess())
                {
                    return Finish(steps, BuildKind.PartialCheck, "", "The unittest tests failed", "", tests);
                }

                break;
            }
            case PythonTestFramework.Pytest:
            {
                var probe = python.PrefixArguments.Concat(new[] { "-c", "import pytest" }).ToList();
                var probeStep = Run("Check that pytest is installed", python.Exe, probe, root, env);
                // A failed probe is not added to the steps, so a missing pytest is noted and never
                // fails the verification.
                if (probeStep.IsSuccess())
                {
                    steps.Add(probeStep);
                    // -rs lists each skipped test with its reason at the end of the pytest report.
                    var args = python.PrefixArguments.Concat(new[] { "-m", "pytest", "-q", "-rs" }).ToList();
                    steps.Add(Run("Run the pytest tests", python.Exe, args, root, env));
                    tests = TestsOfPythonStep(steps[^1], TestOutputParser.ParsePytest(steps[^1].OutputTail));
                    if (!steps[^1].IsSuccess())
                    {
                        return Finish(steps, BuildKind.PartialCheck, "", "The pytest tests failed", "", tests);
                    }
                }
                else
                {
                    skipped.Add("pytest is not installed, so the pytest tests were not run.");
                    tests = TestSummary.NotRun("pytest is not installed, so the pytest tests were not run.");
                }

                break;
            }
        }

        // This matches steps whose description begins with "Run the", the same prefix Run uses to
        // flag a test step. Renaming those steps changes both.
        var testsWereRun = steps.Any(s => s.Description.StartsWith("Run the", StringComparison.Ordinal));
        var summary = $"Python has no build step: {files.Count} file(s) compiled with py_compile, {ModuleNames(changedModules, root).Count} changed module(s) imported"
                      + (testsWereRun ? ", tests passed" : "") + "."
                      + (testsWereRun && tests.Outcome == TestOutcome.SkippedNoKey ? " Tests: " + tests.Describe() + "." : "")
                      + (skipped.Count > 0 ? " " + string.Join(' ', skipped) : "");
        // Every step succeeded by this point, so the empty failure prefix is never used.
        return Finish(steps, BuildKind.PartialCheck, summary, "", "", tests);
    }

    /// <summary>
    /// Folds the tests the run itself counted into the build results, so a failed run never reports "Passed",
    /// and a step whose output could not be read still says how the run went. For a failed run, a parse that
    /// names failures is kept as is.
    /// </summary>
    private static TestSummary TestsOfPythonStep(BuildStep step, TestSummary? parsed)
    {
        if (step.IsSuccess())
        {
            // Exit 0: the run passed; counts read as failures or no counts at all give a plain Passed.
            return parsed is null or { Outcome: TestOutcome.Failed }
                ? new TestSummary { Outcome = TestOutcome.Passed, Note = "the tests passed (the test run gave no counts)" }
                : parsed;
        }

        if (parsed is { Outcome: TestOutcome.Failed })
        {
            return parsed; // the tool named the failures itself
        }

        // A failed run never reports Passed: whatever counts were read are kept, with Outcome
        // forced to Failed.
        return new TestSummary
        {
            Outcome = TestOutcome.Failed, Passed = parsed?.Passed ?? 0, Skipped = parsed?.Skipped ?? 0, SkippedTests = parsed?.SkippedTests ?? Array.Empty<SkippedTest>(),
            Note = step.TimedOut ? "the test run did not finish in time and was stopped" : $"the test run failed (exit code {step.ExitCode})"
        };
    }

    /// <summary>Dotted module names for the "import the changed modules" Python check: paths become dotted names, src/ is stripped.</summary>
    private static List<string> ModuleNames(IReadOnlyList<string> changed, string root)
    {
        var hasSrc = Directory.Exists(Path.Combine(root, "src"));
        var modules = new List<string>();
        foreach (var raw in changed)
        {
            // For example, with a src/ folder, "src\pkg\mod.py" becomes "pkg.mod" and
            // "pkg/__init__.py" becomes "pkg".
            var module = raw.Trim().Replace('\\', '/');
            if (module.EndsWith(".py", StringComparison.OrdinalIgnoreCase))
            {
                module = module[..^3];
            }

            module = module.Replace('/', '.').Trim('.');
            // "src." is removed only when the project has a src/ folder, matching the PYTHONPATH
            // set for the run.
            if (hasSrc && module.StartsWith("src.", StringComparison.Ordinal))
            {
                module = module[4..];
            }

            if (module.EndsWith(".__init__", StringComparison.Ordinal))
            {
                module = module[..^9];
            }

            var parts = module.Split('.');
            // Names with a part that is not a Python identifier, such as "my-mod", are dropped.
            // Names ending in __main__ and repeats are dropped too, so each module is imported at
            // most once.
            if (module.Length == 0 || parts.Any(s => !Regex.IsMatch(s, "^[A-Za-z_][A-Za-z0-9_]*$")) || parts[^1] == "__main__" || module == "__init__" || modules.Contains(module))
            {
                continue; // "__init__" alone would re-import the bare package: the changed module's own path already does
            }

            modules.Add(module);
        }

        return modules;
    }

    private static string FullPath(ProjectInspection inspection, string relative) =>
        Path.GetFullPath(Path.Combine(inspection.SourceFolder, relative.Replace('/', Path.DirectorySeparatorChar)));

    /// <summary>
    /// Runs one build step and captures redacted, tailed output. Never throws on implementation failure; except
    /// <see cref="OperationCanceledException"/> when the caller's CURRENTLY-running ambient token is stopped.
    /// </summary>
    private BuildStep Run(string description, string exe, IReadOnlyList<string> args, string workingDirectory,
        IReadOnlyDictionary<string, string>? env = null)
    {
        var context = t_context; // ambient per-run state published by the running verification
        // The token is checked before the count and callback, so a stop between steps throws
        // without reporting a step that never started.
        context?.Token.ThrowIfCancellationRequested();
        if (context is not null)
        {
            // The count is 1-based and passed to the callback as the step's ordinal.
            context.Steps++;
            context.OnStep?.Invoke(new BuildStepStart(description, description.StartsWith("Run the", StringComparison.Ordinal), context.Steps));
        }

        var result = _runner.Run(exe, args, workingDirectory, _timeout, env, context?.Token ?? default);
        // A stop that comes after the process has ended still discards the result, so a stopped
        // run never yields a verdict.
        if (context is not null && (result.Cancelled || context.Token.IsCancellationRequested))
        {
            // A stopped step surfaces as a stop, not as a "verification failed" verdict.
            throw new OperationCanceledException(context.Token);
        }

        var output = new StringBuilder(result.StdOut);
        if (!string.IsNullOrWhiteSpace(result.StdErr))
        {
            // A newline keeps the first stderr line from joining the last stdout line.
            if (output.Length > 0 && output[^1] != '\n')
            {
                output.AppendLine();
            }

            output.Append(result.StdErr);
        }

        // The whole output is redacted before tailing, so the redactor sees the full text. CRLF is
        // normalised, so lines split on '\n' alone.
        var lines = (_redactor?.Redact(output.ToString()) ?? output.ToString()).Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        var tail = string.Join("\n", lines.Length > MaxOutputLines ? lines[^MaxOutputLines..] : lines);
        return new BuildStep(description, _redactor?.Redact(result.CommandLine) ?? result.CommandLine,
            result.ExitCode, result.TimedOut, tail);
    }

    private BuildResult Finish(IReadOnlyList<BuildStep> steps, BuildKind kind, string successSummary,
        string failurePrefix, string failureSuffix = "", TestSummary? tests = null)
    {
        // The first failing step, not the last, is named in the summary.
        var failed = steps.FirstOrDefault(s => !s.IsSuccess());
        if (failed is null)
        {
            return new BuildResult { Succeeded = true, Kind = kind, Steps = steps, Summary = successSummary, Tests = tests ?? TestSummary.None };
        }

        var how = failed.TimedOut ? "it did not finish in time and was stopped" : $"exit code {failed.ExitCode}";
        var firstErrorLine = failed.OutputTail.Split('\n').FirstOrDefault(l =>
            Regex.IsMatch(l, @"\berror\b|\bFAILED\b|Traceback|Error:", RegexOptions.IgnoreCase));
        var detail = string.IsNullOrWhiteSpace(firstErrorLine) ? "" : " First error: " + Truncate(firstErrorLine.Trim(), 240);
        return new BuildResult
        {
            Succeeded = false,
            Kind = kind,
            Steps = steps,
            Summary = $"{failurePrefix} ({how}).{detail}{failureSuffix}",
            Tests = tests ?? TestSummary.None
        };
    }

    /// <summary>
    /// For example, a 300-character line becomes its first 240 characters plus "...".
    /// </summary>
    private static string Truncate(string text, int max) => text.Length <= max ? text : text[..max] + "...";

    private static BuildResult NotAvailable(string reason) =>
        new() { Succeeded = false, Kind = BuildKind.NotAvailable, Summary = reason };

    /// <summary>
    /// The per-run state the ambient accessor carries (see <see cref="t_context"/>): the caller's
    /// cancellation token, step callback, and a live count of the steps started so far.
    /// </summary>
    private sealed record RunContext(CancellationToken Token, Action<BuildStepStart>? OnStep)
    {
        /// <summary>
        /// This is set only in Run, and only on the thread that published the context.
        /// </summary>
        public int Steps { get; set; }
    }
}
