namespace RenleVel.Core.Inspection;

/// <summary>How a project is built.</summary>
public enum BuildSystem
{
    None,
    MsBuildCpp,
    /// <summary>An SDK-style .csproj, built with dotnet.</summary>
    DotNetSdk,
    /// <summary>A legacy .NET Framework .csproj, built with MSBuild.</summary>
    MsBuildLegacyDotNet,
    Maven,
    Gradle,
    /// <summary>Python without a build step.</summary>
    PythonNone,
}

/// <summary>The Python test runner a project uses.</summary>
public enum PythonTestFramework
{
    None,
    Unittest,
    Pytest,
}

/// <summary>The test framework a project uses.</summary>
public enum TestFramework
{
    None,
    XUnit,
    NUnit,
    MSTest,
    JUnit,
    TestNG,
    Unittest,
    Pytest,
    /// <summary>A separate native (C/C++) test project.</summary>
    NativeTestProject,
}
