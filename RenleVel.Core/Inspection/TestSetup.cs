namespace RenleVel.Core.Inspection;

/// <summary>
/// The test setup of a project: which framework the project tests with, the test projects or
/// folders it spans and the files in them.
/// </summary>
public sealed record TestSetup
{
    public TestFramework Framework { get; init; }

    /// <summary>Test project paths for projects, project root relative paths for other project types.</summary>
    public IReadOnlyList<string> Projects { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The projects the chosen framework can run. A subset of <see cref="Projects"/>, which keeps the
    /// full project set.
    /// </summary>
    public IReadOnlyList<string> RunnableProjects { get; init; } = Array.Empty<string>();

    /// <summary>Test folders by convention whose files are not individually assigned to a project.</summary>
    public IReadOnlyList<string> Folders { get; init; } = Array.Empty<string>();

    /// <summary>Further test definition files.</summary>
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();

    /// <summary>
    /// All properties are init-only, so one shared instance serves every caller.
    /// </summary>
    public static TestSetup Empty { get; } = new();

    /// <summary>
    /// Depends on the framework alone: projects, folders or files may be listed while this is still
    /// false.
    /// </summary>
    public bool Exists => Framework != TestFramework.None;

    public string Describe()
    {
        if (!Exists) return "none";
        // Projects take precedence over folders, and at most three names are shown. Example:
        // "xUnit (test project A, B, C)".
        var what = Projects.Count > 0 ? "test project " + string.Join(", ", Projects.Take(3))
            : Folders.Count > 0 ? "folder " + string.Join(", ", Folders.Take(3))
            : "test files";
        return FrameworkName(Framework) + " (" + what + ")";
    }

    public static string FrameworkName(TestFramework framework)
    {
        // Any value not listed here, including None, reads "no test framework".
        return framework switch
        {
            TestFramework.XUnit => "xUnit",
            TestFramework.NUnit => "NUnit",
            TestFramework.MSTest => "MSTest",
            TestFramework.JUnit => "JUnit",
            TestFramework.TestNG => "TestNG",
            TestFramework.Unittest => "unittest",
            TestFramework.Pytest => "pytest",
            TestFramework.NativeTestProject => "a native test project",
            _ => "no test framework",
        };
    }
}
