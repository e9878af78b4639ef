namespace RenleVel.Core.Garrino;

/// <summary>The project languages the assistant integrates; each has a GARRINO binding.</summary>
public enum ProjectLanguage
{
    C,
    Cpp,
    CSharpNetFramework,
    CSharpModern,
    Java,
    Python,
}

/// <summary>Where the GARRINO installation folder was found.</summary>
public enum GarrinoLocationSource
{
    /// <summary>
    /// Left in place only when no candidate folder exists; the locator then returns a not-found
    /// installation.
    /// </summary>
    None,
    SettingsOverride,
    Registry,
    DefaultFolder,
}

/// <summary>What one GARRINO file is for.</summary>
public enum GarrinoFileRole
{
    Header,
    StaticLibrary,
    ImportLibrary,
    NativeDll,
    WrapperSource,
    ManagedAssembly,
    NuGetPackage,
    Jar,
    JniDll,
    PythonModule,
    SampleSource,
}
