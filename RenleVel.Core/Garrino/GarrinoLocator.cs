/*
 * Finds a GARRINO install folder and, for each supported language, checks which of the expected
 * files exist under it. Locate tries three sources in a fixed order (the configured folder, the
 * registry, the default folder), collecting notes whenever a candidate is rejected. Once a root is
 * chosen, it takes the version from the registry only when the registry points at that same
 * folder. It then runs Scan over the static Specs table, where Resolve expands each pattern into
 * real files. The notes become the installation's warnings.
 */
using RenleVel.Core.Settings;

namespace RenleVel.Core.Garrino;

/// <summary>
/// Locates the Sentinel GARRINO installation and lists, for each project language, the files the tool relies on.
///
/// <para>The registry is read through <see cref="IGarrinoRegistry"/>, so another implementation can be passed in.</para>
///
/// <para>The locator never throws because GARRINO is absent or unreadable: a missing piece yields
/// <see cref="GarrinoInstallation.IsFound"/> or <see cref="GarrinoLanguageSupport.Available"/> being false, and
/// the caller presents the reason.</para>
/// </summary>
public static class GarrinoLocator
{
    /// <summary>Where the Sentinel GARRINO 10.4 installer puts the runtime on Windows.</summary>
    public const string DefaultInstallFolder = @"C:\Program Files (x86)\Thales\Sentinel GARRINO";

    /// <summary>The C header directory relative to the install root ("API/Licensing/C/x64").</summary>
    private const string CHeaderDir = @"API\Licensing\C\x64\";

    /// <summary>HTML documentation for the C / C++ licensing interface.</summary>
    private const string CDocs = @"API\Licensing\C\Licensing_API_C_HTML_English";

    /// <summary>HTML documentation for the .NET Framework licensing interface.</summary>
    private const string NetDocs = @"API\Licensing\DotNet\Licensing_API_Net_HTML_English";

    /// <summary>
    /// Chooses the GARRINO installation to use, in order: the settings override, the registry, then the
    /// default folder. Returns a not-found <see cref="GarrinoInstallation"/> when none applies.
    /// </summary>
    public static GarrinoInstallation Locate(AppSettings settings, IGarrinoRegistry? registry = null)
    {
        // A null settings object is a caller error and throws; an absent or blank install_dir is
        // not an error and simply skips the override step.
        ArgumentNullException.ThrowIfNull(settings);
        // When no registry is supplied, the Windows registry is used, so tests can pass their own
        // implementation to avoid touching the real machine.
        return Locate(settings.GarrinoInstallDir, registry ?? new WindowsGarrinoRegistry());
    }

    /// <summary>As <see cref="Locate(AppSettings, IGarrinoRegistry)"/>, without the settings object.</summary>
    public static GarrinoInstallation Locate(string? overrideDir, IGarrinoRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        // Collects every reason a candidate was skipped, along with the version warnings, so the
        // user can see why a later source won.
        var notes = new List<string>();

        // Both registry values are read up front, even if the override wins, because the version
        // check further down needs registryDir to decide whether the version belongs to the chosen
        // root.
        var registryDir = registry.GetClientInstallDir();
        var version = registry.GetInstallVersion();

        string? root = null;
        GarrinoLocationSource source = GarrinoLocationSource.None;

        if (!string.IsNullOrWhiteSpace(overrideDir))
        {
            // The check and the stored root use the cleaned path, while the message quotes the raw
            // text the user configured.
            var normalized = Normalize(overrideDir);
            if (Directory.Exists(normalized))
            {
                root = normalized;
                source = GarrinoLocationSource.SettingsOverride;
            }
            else
            {
                notes.Add($"The configured Sentinel GARRINO folder '{overrideDir}' does not exist; trying the registry and the default folder.");
            }
        }

        // Reached only when no usable override was set, so a valid override always beats the
        // registry.
        if (root is null && !string.IsNullOrWhiteSpace(registryDir))
        {
            var normalized = Normalize(registryDir);
            if (Directory.Exists(normalized))
            {
                root = normalized;
                source = GarrinoLocationSource.Registry;
            }
            else
            {
                notes.Add($"The registry points to '{registryDir}', which does not exist; trying the default folder.");
            }
        }

        // The constant is checked as written and only normalized once it is chosen, so the root
        // has the same form as the other sources for the comparison below.
        if (root is null && Directory.Exists(DefaultInstallFolder))
        {
            root = Normalize(DefaultInstallFolder);
            source = GarrinoLocationSource.DefaultFolder;
        }

        // No source matched; the notes are kept as warnings so the message still shows that an
        // override or registry path was rejected.
        if (root is null)
        {
            return GarrinoInstallation.NotFound(
                "Sentinel GARRINO was not found. Install Sentinel GARRINO 10.4, or set [garrino] install_dir in the settings file "
                + $"(checked the registry and '{DefaultInstallFolder}').",
                notes);
        }

        // The registry only describes the one installation it points at — never attach its version to a folder it
        // did not come from, or the assistant would falsely report the wrong install as the "version 10.4" one.
        string? folderVersion = null;
        // Both sides are normalized, so a registry value of "C:\G\" with version "10.4.1" still
        // matches a root of "C:\G". The version is trimmed before the 10.4 check.
        if (!string.IsNullOrWhiteSpace(version)
            && !string.IsNullOrWhiteSpace(registryDir)
            && string.Equals(Normalize(registryDir), root, StringComparison.OrdinalIgnoreCase))
        {
            folderVersion = version.Trim();
        }

        // A missing version and a non-10.4 version each add exactly one warning; a 10.4.x version
        // adds none.
        if (folderVersion is null)
        {
            notes.Add("The Sentinel GARRINO version could not be determined for this folder; the pilot is built for version 10.4.");
        }
        else if (!folderVersion.StartsWith("10.4", StringComparison.Ordinal))
        {
            notes.Add($"Sentinel GARRINO version {folderVersion} was found; the pilot is built and tested for version 10.4, so results may differ.");
        }

        // Every language in Specs is scanned against the same root; a language not listed in Specs
        // gets no entry, and GetLanguage throws for it.
        var support = Specs.ToDictionary(
            pair => pair.Key,
            pair => Scan(root, pair.Value));

        // A missing VendorCodes or manuals folder produces an empty list rather than a failure.
        return new GarrinoInstallation(
            root: root,
            version: folderVersion,
            source: source,
            vendorCodeFiles: Enumerate(Path.Combine(root, "VendorCodes"), "*.hvc"),
            manuals: Enumerate(Path.Combine(root, "Docs", "Manuals & Tutorials"), "*.pdf"),
            languages: support,
            warnings: notes,
            notFoundMessage: null);
    }

    /// <summary>
    /// Strips spaces and surrounding quotes, makes the path absolute and drops trailing separators;
    /// for example a pasted "  \"C:\G\\\"  " becomes C:\G, so equal folders compare equal.
    /// </summary>
    private static string Normalize(string path) => Path.GetFullPath(path.Trim().Trim('"')).TrimEnd('\\', '/');

    /// <summary>
    /// Returns an empty array when the folder is missing, so the caller never has to handle a
    /// directory-not-found exception.
    /// </summary>
    private static string[] Enumerate(string folder, string pattern)
    {
        if (!Directory.Exists(folder))
        {
            return Array.Empty<string>();
        }

        // The suffix check keeps only the exact extension (for "*.hvc" it tests ".hvc", ignoring
        // case), and the sort gives a stable, case-insensitive order.
        return Directory.EnumerateFiles(folder, pattern)
            .Where(file => file.EndsWith(pattern.Substring(1), StringComparison.OrdinalIgnoreCase))
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Expands a pattern relative to the install root into the files that exist.
    ///
    /// <para>Patterns look like <c>API/Licensing/C/x64/libhasp_windows_x64_*.lib</c> or
    /// <c>API/Licensing/C/x64/hasp_api.h</c>. An exact file name is accepted in place of a pattern.
    /// Only the file name may hold wildcards; the expansion never returns a directory.</para>
    /// </summary>
    private static IEnumerable<string> Resolve(string root, string relativePattern)
    {
        // Backslashes in the spec are turned into the platform separator before splitting, so
        // "API\Licensing\C\x64\hasp_api.h" yields the folder ...\x64 and the leaf hasp_api.h.
        var full = Path.Combine(root, relativePattern.Replace('\\', Path.DirectorySeparatorChar));
        var folder = Path.GetDirectoryName(full);
        var leaf = Path.GetFileName(full);

        // Returning empty here means a missing subfolder counts as "no match", the same as a
        // missing file.
        if (folder is null || !Directory.Exists(folder))
        {
            return Enumerable.Empty<string>();
        }

        // A leaf without * or ? is treated as an exact name, so only File.Exists is checked and no
        // enumeration happens.
        if (leaf.IndexOfAny(new[] { '*', '?' }) < 0)
        {
            return File.Exists(full) ? new[] { full } : Enumerable.Empty<string>();
        }

        // For "libhasp_windows_x64_*.lib" the extension is ".lib". Matches are then held to that
        // exact extension, because Windows can match a three-letter extension pattern against
        // longer extensions. When the extension itself holds a wildcard, every match is kept.
        var ext = Path.GetExtension(leaf);
        return Directory.EnumerateFiles(folder, leaf)
            .Where(file => ext.Contains('*') || ext.Contains('?')
                ? true
                : Path.GetExtension(file).Equals(ext, StringComparison.OrdinalIgnoreCase))
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Checks which of a language's files exist under the install root.</summary>
    private static GarrinoLanguageSupport Scan(string root, LanguageSpec spec)
    {
        // Collects the patterns, not file names, of required entries that matched nothing; that
        // list becomes Missing.
        var missing = new List<string>();
        var bindingFiles = new List<GarrinoFile>();

        foreach (var file in spec.Binding)
        {
            var found = Resolve(root, file.Pattern).ToList();
            // An optional entry with no match is skipped silently and does not affect
            // availability.
            if (found.Count == 0)
            {
                if (file.Required)
                {
                    missing.Add(file.Pattern);
                }

                continue;
            }

            // A wildcard pattern can match several versions of a file, and every one is recorded.
            foreach (var path in found)
            {
                // The same path is skipped only when it also has the same role, so one file listed
                // under two roles appears twice.
                if (!bindingFiles.Any(existing =>
                        string.Equals(existing.Path, path, StringComparison.OrdinalIgnoreCase) && existing.Role == file.Role))
                {
                    bindingFiles.Add(new GarrinoFile(path, file.Role, Path.GetRelativePath(root, path)));
                }
            }
        }

        // Samples are exact paths rather than patterns; absent ones are dropped without making the
        // language unavailable, and the relative path is stored as the spec string.
        var sampleFiles = new List<GarrinoFile>();
        foreach (var sample in spec.Samples)
        {
            var full = Path.Combine(root, sample.Replace('\\', Path.DirectorySeparatorChar));
            if (File.Exists(full))
            {
                sampleFiles.Add(new GarrinoFile(full, GarrinoFileRole.SampleSource, sample));
            }
        }

        string? vendorCodeSample = null;
        if (spec.VendorCodeSample is not null)
        {
            var full = Path.Combine(root, spec.VendorCodeSample.Replace('\\', Path.DirectorySeparatorChar));
            if (File.Exists(full))
            {
                vendorCodeSample = full;
            }
        }

        string? docRoot = null;
        if (spec.Docs is not null)
        {
            var full = Path.Combine(root, spec.Docs.Replace('\\', Path.DirectorySeparatorChar));
            // Docs can be a folder of HTML or a single file, as with the Python Readme.html, so
            // both are accepted.
            if (Directory.Exists(full) || File.Exists(full))
            {
                docRoot = full;
            }
        }

        // Availability depends only on required binding files; samples, the vendor code sample and
        // the docs never affect it.
        return new GarrinoLanguageSupport(missing.Count == 0, missing, bindingFiles, sampleFiles, vendorCodeSample, docRoot);
    }

    /// <summary>A file a language needs, as a pattern relative to the install root.</summary>
    private sealed record FileSpec(string Pattern, GarrinoFileRole Role, bool Required = true);

    /// <summary>
    /// Binding entries are patterns passed to Resolve; Samples, VendorCodeSample and Docs are exact
    /// paths relative to the install root.
    /// </summary>
    private sealed record LanguageSpec(
        FileSpec[] Binding,
        string[] Samples,
        string? VendorCodeSample,
        string? Docs);

    /// <summary>
    /// Shared by the C and C++ specs, so both require the same static library pattern.
    /// </summary>
    private static readonly FileSpec CStaticLibrary = new(
        @"API\Licensing\C\x64\libhasp_windows_x64_*.lib",
        GarrinoFileRole.StaticLibrary,
        Required: true);

    /// <summary>What each language needs to talk to Sentinel GARRINO.</summary>
    private static readonly Dictionary<ProjectLanguage, LanguageSpec> Specs = new()
    {
        [ProjectLanguage.C] = new LanguageSpec(
            new[]
            {
                new FileSpec(CHeaderDir + "hasp_api.h", GarrinoFileRole.Header),
                CStaticLibrary,
                new FileSpec(CHeaderDir + @"hasp_windows_x64_*.dll", GarrinoFileRole.NativeDll),
                new FileSpec(CHeaderDir + @"hasp_windows_x64_*.lib", GarrinoFileRole.ImportLibrary, Required: false),
            },
            new[] { @"Samples\Licensing\C\hasp_demo.c", @"Samples\Licensing\C\hasp_update.c" },
            @"Samples\Licensing\C\hasp_vcode.h",
            CDocs),

        [ProjectLanguage.Cpp] = new LanguageSpec(
            new[]
            {
                new FileSpec(@"API\Licensing\Cpp\hasp_api_cpp.h", GarrinoFileRole.Header),
                new FileSpec(@"API\Licensing\Cpp\hasp_api.h", GarrinoFileRole.Header),
                new FileSpec(@"API\Licensing\Cpp\*.cpp", GarrinoFileRole.WrapperSource),
                CStaticLibrary,
                new FileSpec(@"API\Licensing\Cpp\hasp_api_cpp_.h", GarrinoFileRole.Header, Required: false),
                new FileSpec(CHeaderDir + @"hasp_windows_x64_*.dll", GarrinoFileRole.NativeDll, Required: false),
            },
            new[] { @"Samples\Licensing\cpp\hasp_demo.cpp", @"Samples\Licensing\cpp\errorprinter.cpp", @"Samples\Licensing\cpp\errorprinter.h" },
            @"Samples\Licensing\cpp\vendor_code.h",
            CDocs),

        [ProjectLanguage.CSharpNetFramework] = new LanguageSpec(
            new[]
            {
                new FileSpec(@"API\Licensing\DotNet\hasp_net_windows.dll", GarrinoFileRole.ManagedAssembly),
                new FileSpec(@"API\Licensing\DotNet\hasp_windows_x64_*.dll", GarrinoFileRole.NativeDll),
                new FileSpec(@"API\Licensing\DotNet\apidsp_windows_x64.dll", GarrinoFileRole.NativeDll, Required: false),
            },
            new[]
            {
                @"Samples\Licensing\csharp\DotNet\hasp_demo.cs",
                @"Samples\Licensing\csharp\DotNet\haspapidemo.cs",
                @"Samples\Licensing\csharp\TextEditor\EditorForm.cs",
            },
            @"Samples\Licensing\csharp\DotNet\haspvendorcode.cs",
            NetDocs),

        [ProjectLanguage.CSharpModern] = new LanguageSpec(
            new[]
            {
                new FileSpec(@"API\Licensing\DotNetCore\hasp_net_core.*.nupkg", GarrinoFileRole.NuGetPackage, Required: true),
            },
            new[] { @"Samples\Licensing\csharp\DotNetCore\sample\Program_menu.cs" },
            @"Samples\Licensing\csharp\DotNet\haspvendorcode.cs",
            @"API\Licensing\DotNetCore\Licensing_API_Net_HTML_English"),

        [ProjectLanguage.Java] = new LanguageSpec(
            new[]
            {
                new FileSpec(@"API\Licensing\Java\hasp-srm-api.jar", GarrinoFileRole.Jar),
                new FileSpec(@"API\Licensing\Java\HASPJava_x64.dll", GarrinoFileRole.JniDll),
                new FileSpec(@"API\Licensing\Java\hasp_windows_x64_*.dll", GarrinoFileRole.NativeDll),
            },
            new[] { @"Samples\Licensing\Java\hasp_demo.java" },
            @"Samples\Licensing\Java\hasp_demo.java",
            @"API\Licensing\Java\Licensing_API_Java_HTML_English"),

        [ProjectLanguage.Python] = new LanguageSpec(
            new[]
            {
                new FileSpec(@"Samples\Licensing\Python\intf\hasp_lib\hasp_licensing_api_lib.py", GarrinoFileRole.PythonModule),
                new FileSpec(@"Samples\Licensing\Python\intf\hasp_lib\hasp_constants.py", GarrinoFileRole.PythonModule),
                new FileSpec(@"Samples\Licensing\Python\hasp_demo\hasp_windows_x64_*.dll", GarrinoFileRole.NativeDll),
            },
            new[] { @"Samples\Licensing\Python\hasp_demo\main.py" },
            @"Samples\Licensing\Python\hasp_demo\hasp_vcode.py",
            @"Samples\Licensing\Python\Readme.html"),
    };
}
