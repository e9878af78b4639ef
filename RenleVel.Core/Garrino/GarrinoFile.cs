namespace RenleVel.Core.Garrino;

/// <summary>
/// One file a language needs from the installation.
///
/// <para><see cref="RelativePath"/> is relative to the install root, so it can be displayed without
/// the machine's drive letter.</para>
/// </summary>
public sealed record GarrinoFile(string Path, GarrinoFileRole Role, string RelativePath);

/// <summary>Files GARRINO offers one language, and whether that language can be used at all.</summary>
public sealed class GarrinoLanguageSupport
{
    /// <summary>
    /// Nothing here checks that missing is empty when available is true; callers keep that rule.
    /// The lists are stored as passed, not copied, so callers should not change them afterwards.
    /// </summary>
    public GarrinoLanguageSupport(
        bool available,
        IReadOnlyList<string> missing,
        IReadOnlyList<GarrinoFile> bindingFiles,
        IReadOnlyList<GarrinoFile> sampleFiles,
        string? vendorCodeSampleFile,
        string? docRoot)
    {
        Available = available;
        Missing = missing;
        BindingFiles = bindingFiles;
        SampleFiles = sampleFiles;
        VendorCodeSampleFile = vendorCodeSampleFile;
        DocRoot = docRoot;
    }

    /// <summary>True when every required binding file is present.</summary>
    public bool Available { get; }

    /// <summary>What is missing. Empty when <see cref="Available"/> is true.</summary>
    public IReadOnlyList<string> Missing { get; }

    /// <summary>The headers, libraries and runtime DLLs.</summary>
    public IReadOnlyList<GarrinoFile> BindingFiles { get; }

    /// <summary>The sample sources GARRINO ships for this language.</summary>
    public IReadOnlyList<GarrinoFile> SampleFiles { get; }

    /// <summary>The vendor code sample file, or null when it is absent.</summary>
    public string? VendorCodeSampleFile { get; }

    /// <summary>HTML documentation for this language, or null when it is absent.</summary>
    public string? DocRoot { get; }

    /// <summary>Marks a language unusable with one reason, for when GARRINO itself is not found.</summary>
    public static GarrinoLanguageSupport Unavailable(string reason) => new(
        available: false,
        missing: new[] { reason },
        bindingFiles: Array.Empty<GarrinoFile>(),
        sampleFiles: Array.Empty<GarrinoFile>(),
        vendorCodeSampleFile: null,
        docRoot: null);
}

/// <summary>A located Sentinel GARRINO installation.</summary>
public sealed class GarrinoInstallation
{
    /// <summary>
    /// IsFound depends on root alone, so callers must pass a null root exactly when notFoundMessage
    /// is set. Languages must hold every language later passed to GetLanguage, because the indexer
    /// throws KeyNotFoundException for a missing key.
    /// </summary>
    public GarrinoInstallation(
        string? root,
        string? version,
        GarrinoLocationSource source,
        IReadOnlyList<string> vendorCodeFiles,
        IReadOnlyList<string> manuals,
        IReadOnlyDictionary<ProjectLanguage, GarrinoLanguageSupport> languages,
        IReadOnlyList<string> warnings,
        string? notFoundMessage)
    {
        Root = root;
        Version = version;
        Source = source;
        VendorCodeFiles = vendorCodeFiles;
        Manuals = manuals;
        Languages = languages;
        Warnings = warnings;
        NotFoundMessage = notFoundMessage;
    }

    /// <summary>True when an installation was found.</summary>
    public bool IsFound => Root is not null;

    /// <summary>The installation folder, or null when GARRINO could not be found.</summary>
    public string? Root { get; }

    /// <summary>The Sentinel GARRINO version, or null when it could not be determined.</summary>
    public string? Version { get; }

    /// <summary>True when the version is one the pilot is built and tested for (10.4.x).</summary>
    public bool IsVersion104 =>
        Version is not null && Version.StartsWith("10.4", StringComparison.Ordinal);

    /// <summary>Which rule located the installation.</summary>
    public GarrinoLocationSource Source { get; }

    /// <summary>Vendor code files (.hvc) found in the installation.</summary>
    public IReadOnlyList<string> VendorCodeFiles { get; }

    /// <summary>PDF manuals found in the installation.</summary>
    public IReadOnlyList<string> Manuals { get; }

    /// <summary>The files available for each language.</summary>
    public IReadOnlyDictionary<ProjectLanguage, GarrinoLanguageSupport> Languages { get; }

    /// <summary>Findings the user should read before trusting the result (for example a version other than 10.4).</summary>
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>The message telling the user what to fix, or null when GARRINO was found.</summary>
    public string? NotFoundMessage { get; }

    /// <summary>Files for one language; throws when the language is not in <see cref="Languages"/>.</summary>
    public GarrinoLanguageSupport GetLanguage(ProjectLanguage language) => Languages[language];

    /// <summary>
    /// Names the installation could not be found, leaving every language unavailable with that reason.
    /// </summary>
    public static GarrinoInstallation NotFound(string message, IReadOnlyList<string>? warnings = null)
    {
        // Every ProjectLanguage value gets an entry, so GetLanguage never throws on a not-found
        // installation for a defined language. Each entry carries this fixed reason, not the
        // caller's message.
        var unavailable = Enum.GetValues<ProjectLanguage>()
            .ToDictionary(l => l, _ => GarrinoLanguageSupport.Unavailable("Sentinel GARRINO installation not found"));

        // A null root is what makes IsFound false. A null warnings list becomes empty, so callers
        // can enumerate Warnings without a null check.
        return new GarrinoInstallation(
            root: null,
            version: null,
            source: GarrinoLocationSource.None,
            vendorCodeFiles: Array.Empty<string>(),
            manuals: Array.Empty<string>(),
            languages: unavailable,
            warnings: warnings ?? Array.Empty<string>(),
            notFoundMessage: message);
    }
}
