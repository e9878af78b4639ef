namespace RenleVel.Core.Garrino.Kit;

using System.Text;
using System.Text.RegularExpressions;
using RenleVel.Core.Inspection;
using RenleVel.Core.Planning;
using RenleVel.Core.Security;

/// <summary>
/// The "integration kit": it copies the Sentinel GARRINO files the user's project needs (headers,
/// native or managed libraries and wrapper sources), creates the vendor-code file from the user's
/// vendor code (in memory only, written straight to disk), and makes the project build file use them.
/// </summary>
/// <remarks>
/// <para>
/// Files are taken from the local Sentinel GARRINO installation, and only as much as the language
/// needs: C and Visual C++ (the static library), C# (modern .NET with the <c>hasp_net_core</c>
/// NuGet package, or the <c>hasp_net_windows</c> assembly), Java (the <c>hasp-srm-api</c> jar,
/// referenced from Maven or Gradle), and Python 64-bit on Windows (the ctypes wrappers are copied,
/// <c>hasp_licensing_api_lib.py</c> is changed only so the run-time library is loaded from the
/// folder of that file instead of the current directory).
/// </para>
/// <para>
/// Every build-file change is an exact search-and-replace block. If any step fails, no edit is returned.
/// </para>
/// </remarks>
public static class GarrinoIntegrationKit
{
    /// <summary>The folder inside a project that holds the generated vendor-code file.</summary>
    /// <remarks>
    /// Projects that were integrated earlier may have their vendor-code file in an older place; the
    /// kit keeps using that place so their existing builds keep working.
    /// </remarks>
    public const string VendorCodeFolder = "garrino/vendor-code";

    private const string CitationCSample = "Samples\\Licensing\\C\\hasp_demo.c";
    private const string CitationCVendorCode = "Samples\\Licensing\\C\\hasp_vcode.h";
    private const string CitationCDocs = "API\\Licensing\\C\\Licensing_API_C_HTML_English";
    private const string CitationCppSample = "Samples\\Licensing\\cpp\\hasp_demo.cpp";
    private const string CitationCppVendorCode = "Samples\\Licensing\\cpp\\vendor_code.h";
    private const string CitationCppProject = "Samples\\Licensing\\cpp\\msvc14\\hasp_demo_14.vcxproj";
    private const string CitationCppWrapper = "API\\Licensing\\Cpp\\msvc14\\libhasp_cpp_windows_msc14.vcxproj";
    private const string CitationNetSample = "Samples\\Licensing\\csharp\\DotNet\\haspapidemo.cs";
    private const string CitationNetVendorCode = "Samples\\Licensing\\csharp\\DotNet\\haspvendorcode.cs";
    private const string CitationNetProject = "Samples\\Licensing\\csharp\\DotNet\\hasp_demo_vs2015.csproj";
    private const string CitationNetDocs = "API\\Licensing\\DotNet\\Licensing_API_Net_HTML_English";
    private const string CitationCoreSample = "Samples\\Licensing\\csharp\\DotNetCore\\sample\\Program_menu.cs";
    private const string CitationCoreProject = "Samples\\Licensing\\csharp\\DotNetCore\\sample\\sample.csproj";
    private const string CitationCoreDocs = "API\\Licensing\\DotNetCore\\Licensing_API_Net_HTML_English";
    private const string CitationJavaSample = "Samples\\Licensing\\Java\\hasp_demo.java";
    private const string CitationJavaReadme = "Samples\\Licensing\\Java\\readme.html";
    private const string CitationJavaDocs = "API\\Licensing\\Java\\Licensing_API_Java_HTML_English";
    private const string CitationPythonSample = "Samples\\Licensing\\Python\\hasp_demo\\main.py";
    private const string CitationPythonVendorCode = "Samples\\Licensing\\Python\\hasp_demo\\hasp_vcode.py";
    private const string CitationPythonLibrary = "Samples\\Licensing\\Python\\intf\\hasp_lib\\hasp_licensing_api_lib.py";
    private const string CitationPythonReadme = "Samples\\Licensing\\Python\\Readme.html";

    public static IReadOnlyList<string> AvailableLibrarySuffixes(GarrinoInstallation garrino, ProjectLanguage language)
    {
        ArgumentNullException.ThrowIfNull(garrino);
        var javaLike = language == ProjectLanguage.CSharpModern ? ProjectLanguage.CSharpNetFramework : language;
        if (!garrino.Languages.TryGetValue(javaLike, out var support))
        {
            return Array.Empty<string>();
        }

        var suffixes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in support.BindingFiles.Where(f => f.Role is GarrinoFileRole.StaticLibrary or GarrinoFileRole.NativeDll))
        {
            var m = SuffixFileName.Match(Path.GetFileName(f.Path));
            if (m.Success)
            {
                suffixes.Add(m.Groups["suffix"].Value);
            }
        }

        return suffixes.ToList();
    }

    /// <summary>
    /// The library suffix, when the vendor-code file's name alone dictates it (the "DEMOMA"
    /// convention: the file that holds the DEMOMA vendor code uses the "demo" suffix). Null when
    /// the name does not say.
    /// </summary>
    public static string? SuggestSuffix(string? vendorCodeFile)
    {
        if (string.IsNullOrWhiteSpace(vendorCodeFile))
        {
            return null;
        }

        return Path.GetFileNameWithoutExtension(vendorCodeFile).Equals("DEMOMA", StringComparison.OrdinalIgnoreCase)
            ? "demo"
            : null;
    }

    public static KitResult Prepare(ProjectInspection inspection, GarrinoInstallation garrino, KitOptions options)
    {
        ArgumentNullException.ThrowIfNull(inspection);
        ArgumentNullException.ThrowIfNull(garrino);
        ArgumentNullException.ThrowIfNull(options);

        if (!garrino.IsFound || garrino.Root is null)
        {
            return Failed(garrino.NotFoundMessage ?? "Sentinel GARRINO was not found on this computer.");
        }

        if (!inspection.Exists || inspection.Language is null)
        {
            return Failed(inspection.UnsupportedReason ?? inspection.Error ?? "The project language is not known.");
        }

        var language = inspection.Language.Value;
        if (!garrino.Languages.TryGetValue(language, out var support) || !support.Available)
        {
            var missing = support is null ? "all binding files" : string.Join(", ", support.Missing!);
            return Failed($"Sentinel GARRINO has no Licensing API binding for {ProjectInspector.DisplayName(language)} on this computer: missing {missing}.");
        }

        if (string.IsNullOrWhiteSpace(inspection.SourceFolder) || !Directory.Exists(inspection.SourceFolder))
        {
            return Failed($"The project folder '{inspection.SourceFolder}' does not exist.");
        }

        if (language is not ProjectLanguage.Python && string.IsNullOrEmpty(inspection.BuildFile))
        {
            return Failed("The project has no build file the kit can change.");
        }

        var suffixes = AvailableLibrarySuffixes(garrino, language);
        var suffix = string.IsNullOrWhiteSpace(options.LibrarySuffix)
            ? SuggestSuffix(options.VendorCodeSource) ?? (suffixes.Count == 1 ? suffixes[0] : null)
            : options.LibrarySuffix.Trim();
        if (suffix is null)
        {
            return Failed(suffixes.Count == 0
                ? "No Sentinel library suffix could be found in the installation."
                : $"Choose the library suffix of the vendor code ({string.Join(", ", suffixes)}); it could not be decided from the vendor-code file.");
        }

        var matchedSuffix = suffixes.FirstOrDefault(s => s.Equals(suffix, StringComparison.OrdinalIgnoreCase));
        if (matchedSuffix is null)
        {
            return Failed($"The library suffix '{suffix}' was not found in the installation (found: {(suffixes.Count == 0 ? "none" : string.Join(", ", suffixes))}).", suffix);
        }

        suffix = matchedSuffix;

        VendorCode code;
        try
        {
            code = VendorCodeSourceReader.Read(options.VendorCodeSource);
        }
        catch (Exception error) when (error is IOException or FormatException or UnauthorizedAccessException)
        {
            return Failed(error.Message, suffix);
        }

        var platform = options.Platform
            ?? (inspection.VcxPlatforms.Any(p => p.Equals("x64", StringComparison.OrdinalIgnoreCase)) ? KitPlatform.X64
                : inspection.VcxPlatforms.Any(p => p.Equals("Win32", StringComparison.OrdinalIgnoreCase)) ? KitPlatform.Win32
                : KitPlatform.X64);

        var context = new Context(inspection, garrino, garrino.Root, suffix, code, platform, ProjectDirectory(inspection));
        try
        {
            switch (language)
            {
                case ProjectLanguage.C:
                    BuildC(context);
                    break;
                case ProjectLanguage.Cpp:
                    BuildCpp(context);
                    break;
                case ProjectLanguage.CSharpNetFramework:
                case ProjectLanguage.CSharpModern:
                    BuildCSharp(context, language);
                    break;
                case ProjectLanguage.Java:
                    BuildJava(context);
                    break;
                case ProjectLanguage.Python:
                    BuildPython(context);
                    break;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            context.Errors.Add("The integration kit could not read a file: " + error.Message);
        }

        if (context.AlreadyPresent.Count > 0)
        {
            context.ChangeLine("Already present in your project and identical to what the kit would write, so they are left as they are: "
                + string.Join(", ", context.AlreadyPresent.Select(p => p.Replace('/', '\\'))));
        }

        var warnings = new List<string>();
        if (context.VendorCodeChanged && context.VendorCodeFile is not null)
        {
            warnings.AddRange(VendorCodeChangeWarnings(context.VendorCodeFile, IntegrationManifest.BatchNameOf(options.VendorCodeSource), options.PreviousVendorCodeBatch));
        }

        return new KitResult
        {
            Edits = context.Errors.Count == 0 ? context.Edits : Array.Empty<FileEdit>(),
            ProjectChanges = context.Changes,
            AiIntegrationNotes = context.Notes.ToString().TrimEnd(),
            RuntimeNotes = context.Runtime,
            Errors = context.Errors,
            VendorCode = code,
            LibrarySuffix = suffix,
            AlreadyPresent = context.AlreadyPresent,
            Replaced = context.Replaced,
            Warnings = warnings,
            VendorCodeFile = context.VendorCodeFile,
            VendorCodeChanged = context.VendorCodeChanged,
            VendorCodeInLegacyLocation = context.VendorCodeInLegacyLocation,
        };
    }

    /// <summary>The warnings shown when a re-integration replaces the project's vendor-code file with another vendor code.</summary>
    internal static IReadOnlyList<string> VendorCodeChangeWarnings(string vendorCodeFile, string newBatch, string? previousBatch)
    {
        var before = string.IsNullOrWhiteSpace(previousBatch) ? "the vendor code that is in the file now" : "the vendor code " + previousBatch;
        var previous = string.IsNullOrWhiteSpace(previousBatch) ? "the previous vendor code" : "the previous vendor code (" + previousBatch + ")";
        return new[]
        {
            $"The vendor-code file {vendorCodeFile.Replace('/', '\\')} holds another vendor code than the one you chose ({newBatch}), so it is replaced. "
            + $"Every existing license check in your application uses this file: after the change they check for protection keys of the vendor code {newBatch} instead of {before}.",
            $"Data that was encrypted with the keys of {previous} (for example the {(string.IsNullOrWhiteSpace(previousBatch) ? "DEMOMA" : previousBatch)} demo keys) can't be decrypted with the vendor code {newBatch}, and the other way round. "
            + "Existing encrypted files become unreadable unless you migrate them first: decrypt them with the old vendor code and encrypt them again with the new one."
        };
    }

    /// <summary>
    /// The project-relative path of the integration manifest: the one the project's earlier
    /// integration holds, or a new one in the project's garrino folder.
    /// </summary>
    public static string ManifestRelativePath(ProjectInspection inspection)
    {
        ArgumentNullException.ThrowIfNull(inspection);
        var existing = inspection.EarlierIntegration?.ManifestPath;
        if (!string.IsNullOrEmpty(existing))
        {
            return existing;
        }

        var dir = ProjectDirectory(inspection);
        return (dir.Length == 0 ? "" : dir + "/") + "garrino/garrino-integration.json";
    }

    private static string ProjectDirectory(ProjectInspection inspection)
    {
        // Python has no build file; it sits next to a pyproject.toml / setup.py, or, without one, at the project root.
        if (inspection.Language == ProjectLanguage.Python)
        {
            var anchor = inspection.ProjectFiles.Where(f => Path.GetFileName(f) is "pyproject.toml" or "setup.py" or "setup.cfg").OrderBy(f => f.Count(c => c == '/')).FirstOrDefault();
            return anchor is not null ? DirectoryOf(anchor) : "";
        }

        return inspection.BuildFile is not null ? DirectoryOf(inspection.BuildFile) : "";
    }

    private static string DirectoryOf(string relative)
    {
        var normalized = relative.Replace('\\', '/');
        var i = normalized.LastIndexOf('/');
        return i >= 0 ? normalized[..i] : "";
    }

    private static string Relative(string root, string path)
        => Path.GetRelativePath(root, path);

    private static (string Folder, string WindowsFileName) NativeLibrary(Context c)
        => c.Platform == KitPlatform.Win32
            ? (c.GarrinoPath("API", "Licensing", "C", "win32"), "libhasp_windows_" + c.Suffix + ".lib")
            : (c.GarrinoPath("API", "Licensing", "C", "x64"), "libhasp_windows_x64_" + c.Suffix + ".lib");

    private static string PlatformName(KitPlatform platform)
        => platform == KitPlatform.Win32 ? "Win32" : "x64";

    // The change lines for the vendor-code file: created or replaced, and a note when the file
    // stays in the place an earlier integration used (see ResolveVendorCodePath).
    private static void VendorCodeLine(Context c, string relative)
    {
        if (!c.HasEdit(relative))
        {
            return;
        }

        var local = c.Local(relative).Replace('/', '\\');
        c.ChangeLine(c.IsReplaced(relative)
            ? "Replace " + local + ": it holds another vendor code than the one you chose (generated on this computer; the AI never sees the value)"
            : "Create " + local + " with the vendor code (generated on this computer; the AI never sees the value)");
        if (c.VendorCodeInLegacyLocation)
        {
            c.ChangeLine(local + " stays where an earlier integration put it, so the project keeps building; a new integration puts the vendor code in " + VendorCodeFolder.Replace('/', '\\'));
        }
    }

    // --- C (Licensing_API_C headers + native GARRINO library) ---

    private static void BuildC(Context c)
    {
        var (folder, libraryFile) = NativeLibrary(c);
        var platform = PlatformName(c.Platform);
        c.Nl = ProjectNewLine(c);
        c.Copy(c.Rel("garrino/hasp_api.h"), Path.Combine(folder, "hasp_api.h"),
            "Add the Sentinel GARRINO Licensing API header", CitationCSample, CitationCDocs);
        c.Copy(c.Rel("garrino/" + libraryFile), Path.Combine(folder, libraryFile),
            "Add the Sentinel GARRINO static library for " + platform, CitationCSample, CitationCppProject);

        var vendorCodeFile = c.ResolveVendorCodePath(c.Rel("garrino/vendor-code/hasp_vcode.h"), c.Rel("garrino/hasp_vcode.h"));
        c.Create(vendorCodeFile, VendorCodeFileGenerator.CHeader(c.Code.Reveal(), c.Nl),
            "Add the vendor code as a header file (generated on this computer, not sent to the AI)", true, CitationCVendorCode, CitationCSample);
        c.CopyLine("hasp_api.h and " + libraryFile + " from the Sentinel GARRINO installation to the garrino folder", c.Rel("garrino/hasp_api.h"), c.Rel("garrino/" + libraryFile));
        VendorCodeLine(c, vendorCodeFile);

        EditVcxproj(c, libraryFile, Array.Empty<string>(), CitationCSample, CitationCppProject);

        c.Notes.AppendLine("Language: C (Visual Studio project). The integration kit has already added the Sentinel GARRINO files and project settings; do not change them.");
        c.Notes.AppendLine("Header: #include \"hasp_api.h\" (in the project's garrino folder, which is on the include path).");
        c.Notes.AppendLine($"Vendor code: #include \"{IncludeName(c, vendorCodeFile)}\" ({c.Local(vendorCodeFile).Replace('/', '\\')}) declares `unsigned char vendor_code[]`; pass `vendor_code` to hasp_login and to every other call that takes a vendor code. Include that header from exactly one .c file (it defines the array). Never write, copy, print or log the value; you never need to open that file.");
        c.Notes.AppendLine($"Linking: the static library garrino\\{libraryFile} is already linked (no DLL is needed at run time).");
        c.Notes.AppendLine("API style: handle-based C functions (hasp_login, hasp_logout, hasp_encrypt, hasp_decrypt, hasp_read, hasp_write, hasp_get_size); always check the returned hasp_status_t against HASP_STATUS_OK.");
        c.Runtime.Add("A Sentinel protection key (or license) that matches the vendor code must be attached to the computer; without it the login returns a 'key not found' status.");
    }

    // --- Visual C++ (Licensing_API_Cpp wrappers + native GARRINO library) ---

    private static void BuildCpp(Context c)
    {
        var (libraryFolder, libraryFile) = NativeLibrary(c);
        var platform = PlatformName(c.Platform);
        var cppFolder = c.GarrinoPath("API", "Licensing", "Cpp");
        c.Nl = ProjectNewLine(c);

        // Every wrapper source except the haspmain.cpp example.
        var wrapperSources = c.Garrino.GetLanguage(ProjectLanguage.Cpp).BindingFiles
            .Where(f => f.Role == GarrinoFileRole.WrapperSource)
            .Select(f => Path.GetFileName(f.Path))
            .Where(n => !n.Equals("haspmain.cpp", StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (wrapperSources.Count == 0)
        {
            c.Errors.Add("The Sentinel GARRINO C++ wrapper source files (API\\Licensing\\Cpp\\*.cpp) were not found.");
            return;
        }

        c.Copy(c.Rel("garrino/hasp_api.h"), Path.Combine(cppFolder, "hasp_api.h"),
            "Add the Sentinel GARRINO Licensing API header", CitationCppSample, CitationCDocs);
        c.Copy(c.Rel("garrino/hasp_api_cpp.h"), Path.Combine(cppFolder, "hasp_api_cpp.h"),
            "Add the Sentinel GARRINO C++ wrapper header", CitationCppSample);
        c.Copy(c.Rel("garrino/" + libraryFile), Path.Combine(libraryFolder, libraryFile),
            "Add the Sentinel GARRINO static library for " + platform, CitationCppSample, CitationCppProject);
        foreach (var header in new[] { "hasp_api_cpp_.h", "haspdiag.h" })
        {
            c.CopyIfExists(c.Rel("garrino/cpp/" + header), Path.Combine(cppFolder, header),
                "Add a header of the Sentinel GARRINO C++ wrapper sources", CitationCppWrapper);
        }

        foreach (var sourceName in wrapperSources)
        {
            c.Copy(c.Rel("garrino/cpp/" + sourceName), Path.Combine(cppFolder, sourceName),
                "Add a source file of the Sentinel GARRINO C++ wrapper (compiled into your project; GARRINO ships no prebuilt wrapper library)", CitationCppWrapper, "API\\Licensing\\Cpp\\" + sourceName);
        }

        var vendorCodeFile = c.ResolveVendorCodePath(c.Rel("garrino/vendor-code/vendor_code.h"), c.Rel("garrino/vendor_code.h"));
        c.Create(vendorCodeFile, VendorCodeFileGenerator.CppHeader(c.Code.Reveal(), c.Nl),
            "Add the vendor code as a header file (generated on this computer, not sent to the AI)", true, CitationCppVendorCode, CitationCppSample);
        c.CopyLine($"hasp_api.h, hasp_api_cpp.h, {libraryFile} and the {wrapperSources.Count} C++ wrapper source files from the Sentinel GARRINO installation to the garrino folder",
            new[] { c.Rel("garrino/hasp_api.h"), c.Rel("garrino/hasp_api_cpp.h"), c.Rel("garrino/" + libraryFile) }
                .Concat(new[] { "hasp_api_cpp_.h", "haspdiag.h" }.Select(h => c.Rel("garrino/cpp/" + h)))
                .Concat(wrapperSources.Select(f => c.Rel("garrino/cpp/" + f))).ToArray());
        VendorCodeLine(c, vendorCodeFile);

        EditVcxproj(c, libraryFile, wrapperSources.Select(f => "garrino/cpp/" + f).ToList(),
            CitationCppSample, CitationCppProject, CitationCppWrapper);

        c.Notes.AppendLine("Language: C++ (Visual Studio project). The integration kit has already added the Sentinel GARRINO files and project settings; do not change them.");
        c.Notes.AppendLine("Header: #include \"hasp_api_cpp.h\" (class Chasp, ChaspFeature, ChaspTime, haspStatus ...; in the project's garrino folder, which is on the include path).");
        c.Notes.AppendLine($"Vendor code: #include \"{IncludeName(c, vendorCodeFile)}\" ({c.Local(vendorCodeFile).Replace('/', '\\')}) declares `unsigned char vendorCode[]`; pass `vendorCode` to Chasp::login and to every other call that takes a vendor code. Include that header from exactly one .cpp file (it defines the array). Never write, copy, print or log the value; you never need to open that file.");
        c.Notes.AppendLine($"Linking: the C library garrino\\{libraryFile} is linked and the C++ wrapper sources in garrino\\cpp are compiled with the project (no DLL is needed at run time).");
        c.Notes.AppendLine("API style: construct a Chasp from a ChaspFeature (ChaspFeature::fromFeature(id), as in the sample; ChaspFeature::defaultFeature() for the default feature), call login((hasp_vendor_code_t)vendorCode), check the returned haspStatus against HASP_SUCCEEDED / HASP_STATUS_OK, and call logout(). Memory: ChaspFile f = hasp.getFile(ChaspFile::fileReadWrite); f.read / f.write / f.getFileSize. Encryption: hasp.encrypt(buffer, length) / hasp.decrypt(buffer, length).");
        c.Runtime.Add("A Sentinel protection key (or license) that matches the vendor code must be attached to the computer; without it the login returns a 'key not found' status.");
    }

    private static string IncludeName(Context c, string vendorFile)
    {
        var local = c.Local(vendorFile);
        return local.StartsWith("garrino/", StringComparison.OrdinalIgnoreCase) ? local["garrino/".Length..] : local;
    }

    /// <summary>The newline style used by the project's build file, so kit-generated files keep it.</summary>
    private static string ProjectNewLine(Context c)
    {
        if (c.Inspection.BuildFile is not null)
        {
            var path = Path.Combine(c.Inspection.SourceFolder, c.Inspection.BuildFile.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(path))
            {
                return TextPatcher.DetectNewLine(File.ReadAllText(path));
            }
        }

        return "\r\n";
    }

    /// <summary>Change a .vcxproj so the Sentinel library folder is an include dir and the library is linked.</summary>
    private static void EditVcxproj(Context c, string library, IReadOnlyList<string> wrapperSources, params string[] citations)
    {
        var buildFile = c.Inspection.BuildFile!;
        var platform = PlatformName(c.Platform);
        if (c.Inspection.VcxPlatforms.Count > 0
            && !c.Inspection.VcxPlatforms.Any(p => p.Equals(platform, StringComparison.OrdinalIgnoreCase)))
        {
            c.Errors.Add($"{c.BuildFileName} has no {platform} platform (it has {string.Join(", ", c.Inspection.VcxPlatforms)}); choose another platform.");
            return;
        }

        var text = c.ReadProjectFile(buildFile);
        var request = new VcxprojEditor.Request(platform, library, c.Inspection.VcxPlatforms, wrapperSources);
        if (!VcxprojEditor.TryEdit(text, request, out var blocks, out var error))
        {
            c.Errors.Add(c.BuildFileName + ": " + error);
            return;
        }

        if (blocks.Count > 0)
        {
            c.Modify(buildFile, blocks, "Make " + c.BuildFileName + " find the Sentinel GARRINO header and library", citations);
            c.ChangeLine("Add garrino to the include directories of " + c.BuildFileName);
            c.ChangeLine($"Link {library} and add the garrino folder to the library directories of {c.BuildFileName} ({platform})");
            if (wrapperSources.Count > 0)
            {
                c.ChangeLine($"Compile the {wrapperSources.Count} Sentinel C++ wrapper source files (garrino\\cpp) as part of {c.BuildFileName}");
            }

            if (c.Inspection.VcxPlatforms.Count > 1)
            {
                c.ChangeLine($"Only the {platform} platform is set up; the other platform(s) ({string.Join(", ", c.Inspection.VcxPlatforms.Where(p => !p.Equals(platform, StringComparison.OrdinalIgnoreCase)))}) need their own Sentinel library");
            }
        }
    }

    // --- C# / .NET ---

    private static bool IsNet10OrLater(string targetFramework)
    {
        var m = Regex.Match(targetFramework.Trim().ToLowerInvariant(), @"^net(\d+)\.(\d+)");
        return m.Success && int.Parse(m.Groups[1].Value) >= 10;
    }

    /// <exception cref="IOException"/>
    private static void BuildCSharp(Context c, ProjectLanguage language)
    {
        var buildFile = c.Inspection.BuildFile!;
        var projectText = c.ReadProjectFile(buildFile);
        c.Nl = TextPatcher.DetectNewLine(projectText);
        var sdkStyle = c.Inspection.BuildSystem == BuildSystem.DotNetSdk;
        var rootNamespace = CsprojEditor.ReadRootNamespace(projectText);
        if (rootNamespace is null || !Regex.IsMatch(rootNamespace, @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*$"))
        {
            rootNamespace = "GarrinoIntegration";
        }

        var useNuGetPackages = language == ProjectLanguage.CSharpModern && sdkStyle
            && c.Inspection.TargetFrameworks.Count > 0
            && c.Inspection.TargetFrameworks.All(IsNet10OrLater);

        var vendorFile = c.ResolveVendorCodePath(c.Rel("garrino/vendor-code/GarrinoVendorCode.cs"), c.Rel("GarrinoVendorCode.cs"));
        var displayVendorPath = c.Local(vendorFile).Replace('/', '\\');
        var vendorContent = VendorCodeFileGenerator.CSharp(c.Code.Reveal(), rootNamespace, c.Nl);
        var citations = language == ProjectLanguage.CSharpModern
            ? new[] { CitationCoreSample, CitationNetVendorCode, CitationCoreProject, CitationCoreDocs }
            : new[] { CitationNetSample, CitationNetVendorCode, CitationNetProject, CitationNetDocs };

        CsprojEditor.Request request;
        var addedLines = new List<string>();
        if (useNuGetPackages)
        {
            var nupkg = c.Garrino.GetLanguage(ProjectLanguage.CSharpModern).BindingFiles.FirstOrDefault(f => f.Role == GarrinoFileRole.NuGetPackage);
            if (nupkg is null)
            {
                c.Errors.Add("The Sentinel GARRINO NuGet package hasp_net_core was not found.");
                return;
            }

            var versionMatch = Regex.Match(Path.GetFileName(nupkg.Path), @"hasp_net_core\.(?<v>\d+(?:\.\d+)*)\.nupkg", RegexOptions.IgnoreCase);
            var version = versionMatch is { Success: true } ? versionMatch.Groups["v"].Value : "2.0.13";
            var packageFile = "garrino/packages/" + Path.GetFileName(nupkg.Path);
            c.Copy(c.Rel(packageFile), nupkg.Path,
                "Add the Sentinel GARRINO .NET NuGet package as a local package source", CitationCoreProject, CitationCoreDocs);

            // nuget.config next to the project file: merge a local package source into an existing one.
            var projectFolderFull = Path.Combine(c.Inspection.SourceFolder, c.ProjectDir.Replace('/', Path.DirectorySeparatorChar));
            var nugetConfig = Directory.Exists(projectFolderFull)
                ? Directory.EnumerateFiles(projectFolderFull).FirstOrDefault(f => Path.GetFileName(f).Equals("nuget.config", StringComparison.OrdinalIgnoreCase))
                : null;
            if (nugetConfig is not null)
            {
                if (!NuGetConfigEditor.TryEdit(File.ReadAllText(nugetConfig), @"garrino\packages", "hasp_net_core", out var nuGetBlocks, out var nuGetError))
                {
                    c.Errors.Add(Path.GetFileName(nugetConfig) + ": " + nuGetError);
                    return;
                }

                if (nuGetBlocks.Count > 0)
                {
                    c.Modify(c.Rel(Path.GetFileName(nugetConfig)), nuGetBlocks, "Add the local garrino\\packages folder as a NuGet package source", CitationCoreProject);
                    c.ChangeLine("Add the local package source garrino\\packages to " + Path.GetFileName(nugetConfig));
                }
            }
            else
            {
                c.Create(c.Rel("nuget.config"), NuGetConfigEditor.NewFile(@"garrino\packages", "hasp_net_core", c.Nl),
                    @"Create nuget.config with the local garrino\packages folder as a NuGet package source", false, CitationCoreProject);
                c.ChangeLine(@"Create nuget.config with the local package source garrino\packages");
            }

            request = new CsprojEditor.Request(true, null, Array.Empty<string>(),
                ("hasp_net_core", version),
                CsprojEditor.DefaultCompileItemsDisabled(projectText) ? displayVendorPath : null);
            c.CopyLine(Path.GetFileName(nupkg.Path) + " to garrino\\packages", c.Rel(packageFile));
            addedLines.Add("Add the package reference hasp_net_core " + version + " to " + c.BuildFileName);
        }
        else
        {
            var framework = c.Garrino.GetLanguage(ProjectLanguage.CSharpNetFramework);
            if (!framework.Available)
            {
                c.Errors.Add("The Sentinel GARRINO .NET binding (API\\Licensing\\DotNet\\hasp_net_windows.dll) was not found.");
                return;
            }

            var assembly = framework.BindingFiles.First(f => f.Role == GarrinoFileRole.ManagedAssembly);
            var apiFolder = Path.GetDirectoryName(assembly.Path)!;
            c.Copy(c.Rel("garrino/hasp_net_windows.dll"), assembly.Path,
                "Add the Sentinel GARRINO .NET Licensing API assembly", citations);
            var runtimeImages = new List<string>();
            foreach (var candidate in new[]
            {
                "hasp_windows_x64_" + c.Suffix + ".dll", "hasp_windows_" + c.Suffix + ".dll",
                "apidsp_windows_x64.dll", "apidsp_windows.dll",
            })
            {
                var source = Path.Combine(apiFolder, candidate);
                if (File.Exists(source))
                {
                    c.Copy(c.Rel("garrino/" + candidate), source,
                        "Add a native Sentinel GARRINO run-time library that the .NET assembly loads", citations);
                    runtimeImages.Add(candidate);
                }
            }

            if (!runtimeImages.Contains("hasp_windows_x64_" + c.Suffix + ".dll"))
            {
                c.Errors.Add("The Sentinel GARRINO library hasp_windows_x64_" + c.Suffix + ".dll was not found next to hasp_net_windows.dll.");
                return;
            }

            var includeDisableCompile = !sdkStyle || CsprojEditor.DefaultCompileItemsDisabled(projectText);
            request = new CsprojEditor.Request(sdkStyle, ("hasp_net_windows", @"garrino\hasp_net_windows.dll"),
                runtimeImages.Select(n => @"garrino\" + n).ToList(), null,
                includeDisableCompile ? displayVendorPath : null);
            c.CopyLine("hasp_net_windows.dll and the native Sentinel libraries (" + string.Join(", ", runtimeImages) + ") to the garrino folder",
                new[] { c.Rel("garrino/hasp_net_windows.dll") }.Concat(runtimeImages.Select(n => c.Rel("garrino/" + n))).ToArray());

            addedLines.Add(@"Reference garrino\hasp_net_windows.dll in " + c.BuildFileName);
            addedLines.Add(@"Copy the native libraries to the output folder when " + c.BuildFileName + " is built");
            if (language == ProjectLanguage.CSharpModern)
            {
                addedLines.Add("The Sentinel GARRINO 10.4 NuGet packages only contain a .NET 10 library, so this project (before .NET 10) uses the .NET Framework assembly, which .NET 6 to 9 can load");
            }
        }

        c.Create(vendorFile, vendorContent,
            "Add the vendor code as a C# constant (generated on this computer, not sent to the AI)", true, citations);
        VendorCodeLine(c, vendorFile);
        if (request.CompileFile is not null)
        {
            addedLines.Add("List " + displayVendorPath + " as a source file in " + c.BuildFileName);
        }

        if (CsprojEditor.TryEdit(projectText, request, out var blocks, out var error))
        {
            if (blocks.Count > 0)
            {
                c.Modify(buildFile, blocks, "Make " + c.BuildFileName + " use the Sentinel GARRINO .NET binding", citations);
                foreach (var line in addedLines)
                {
                    c.ChangeLine(line);
                }
            }
        }
        else
        {
            c.Errors.Add(c.BuildFileName + ": " + error);
            return;
        }

        c.Notes.AppendLine($"Language: C# ({(useNuGetPackages ? "modern .NET with the hasp_net_core NuGet package" : "the Sentinel GARRINO .NET assembly hasp_net_windows.dll, referenced from the garrino folder")}). The integration kit has already added the references and files; do not change the project file.");
        c.Notes.AppendLine("Namespace: add `using Aladdin.HASP;`. Main types: Hasp, HaspFeature, HaspStatus, HaspFile, HaspTime.");
        c.Notes.AppendLine($"Vendor code: `{rootNamespace}.GarrinoVendorCode.Code` (an internal const string in {displayVendorPath}); pass it to Hasp.Login and to every other call that takes a vendor code. Never write, copy, print or log the value; you never need to open that file.");
        c.Notes.AppendLine("API style: `var hasp = new Hasp(HaspFeature.Default);` (or `new HaspFeature(0)` / a feature id), `HaspStatus status = hasp.Login(GarrinoVendorCode.Code);`, compare with HaspStatus.StatusOk, and call hasp.Logout() when done. hasp.Encrypt(byte[]) / hasp.Decrypt(byte[]) work in place; hasp.GetFile(HaspFileId.ReadWrite) gives a HaspFile with Read/Write(buffer, offset, length) and FileSize().");
        if (useNuGetPackages)
        {
            c.Runtime.Add("The hasp_net_core package copies the demo run-time libraries to the output folder. For another vendor code, put hasp_windows_x64_<suffix>.dll and apidsp_windows_x64.dll next to the executable.");
        }
        else
        {
            c.Notes.AppendLine("Run time: the native libraries (hasp_windows_x64_" + c.Suffix + ".dll, apidsp_windows_x64.dll and their 32-bit counterparts) are copied to the output folder next to the executable by the project file.");
            c.Runtime.Add("Start the program from its own folder, or through its .exe (the apphost): the native Sentinel libraries must be in the same folder as the executable. `dotnet app.dll` looks in the folder of dotnet.exe and reports the status HaspDotNetDllBroken.");
        }

        c.Runtime.Add("A Sentinel protection key (or license) that matches the vendor code must be attached to the computer; without it the login returns a 'key not found' status (for example ContainerNotFound).");
    }

    // --- Java (hasp-srm-api.jar + HASPJava_x64.dll) ---

    /// <exception cref="IOException"/>
    private static void BuildJava(Context c)
    {
        var jar = c.Garrino.GetLanguage(ProjectLanguage.Java).BindingFiles.First(f => f.Role == GarrinoFileRole.Jar);
        var apiFolder = Path.GetDirectoryName(jar.Path)!;
        var buildFile = c.Inspection.BuildFile!;
        var projectText = c.ReadProjectFile(buildFile);
        c.Nl = TextPatcher.DetectNewLine(projectText);
        var citations = new[] { CitationJavaSample, CitationJavaReadme, CitationJavaDocs };

        c.Copy(c.Rel("garrino/hasp-srm-api.jar"), jar.Path,
            "Add the Sentinel GARRINO Java Licensing API library", citations);

        var runtimeImages = new List<string> { "hasp-srm-api.jar" };
        foreach (var candidate in new[] { "HASPJava_x64.dll", "HASPJava.dll", "hasp_windows_x64_" + c.Suffix + ".dll", "hasp_windows_" + c.Suffix + ".dll" })
        {
            var source = Path.Combine(apiFolder, candidate);
            if (File.Exists(source))
            {
                c.Copy(c.Rel("garrino/" + candidate), source,
                    "Add a native library that the Sentinel GARRINO Java library loads", citations);
                runtimeImages.Add(candidate);
            }
        }

        if (!runtimeImages.Contains("hasp_windows_x64_" + c.Suffix + ".dll"))
        {
            c.Errors.Add("The Sentinel GARRINO library hasp_windows_x64_" + c.Suffix + ".dll was not found in the Java API folder.");
            return;
        }

        // The project's main class plus package statement, for the run-time notes.
        var entry = c.Inspection.EntryPoints.FirstOrDefault(e => e.Kind == "java-main");
        string projectDirLocal;
        string? packageName = null, mainClass = null;
        if (entry is not null)
        {
            projectDirLocal = DirectoryOf(entry.RelativePath);
            var packageMatch = Regex.Match(c.ReadProjectFile(entry.RelativePath), @"^\s*package\s+(?<p>[\w.]+)\s*;", RegexOptions.Multiline);
            packageName = packageMatch.Success ? packageMatch.Groups["p"].Value : null;
            var className = Path.GetFileNameWithoutExtension(entry.RelativePath);
            mainClass = packageName is null ? className : packageName + "." + className;
        }
        else
        {
            // No entry point: take the package of the first source file under src/main/java.
            var sourceRoot = Path.Combine(c.Inspection.SourceFolder, c.ProjectDir.Replace('/', Path.DirectorySeparatorChar), "src", "main", "java");
            var anyJava = Directory.Exists(sourceRoot)
                ? Directory.EnumerateFiles(sourceRoot, "*.java", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault()
                : null;
            if (anyJava is null)
            {
                c.Errors.Add("No Java entry point or source file was found, so the package of GarrinoVendorCode.java is unknown.");
                return;
            }

            projectDirLocal = Path.GetRelativePath(c.Inspection.SourceFolder, Path.GetDirectoryName(anyJava)!).Replace('\\', '/');
            var packageMatch = Regex.Match(File.ReadAllText(anyJava), @"^\s*package\s+(?<p>[\w.]+)\s*;", RegexOptions.Multiline);
            packageName = packageMatch.Success ? packageMatch.Groups["p"].Value : null;
        }

        var packageFolder = packageName is null ? "" : packageName.Replace('.', '/') + "/";
        var vendorFile = c.ResolveVendorCodePath(c.Rel("garrino/vendor-code/" + packageFolder + "GarrinoVendorCode.java"),
            (projectDirLocal.Length == 0 ? "" : projectDirLocal + "/") + "GarrinoVendorCode.java");
        var addSeparateVendorSources = !c.VendorCodeInLegacyLocation;

        IReadOnlyList<SearchReplace> blocks;
        string? error;
        if (c.Inspection.BuildSystem == BuildSystem.Maven)
        {
            if (!PomEditor.TryEdit(projectText, "${project.basedir}/garrino/hasp-srm-api.jar", out blocks, out error, addSeparateVendorSources ? "${project.basedir}/garrino/vendor-code" : null))
            {
                c.Errors.Add("pom.xml: " + error);
                return;
            }

            if (blocks.Count > 0)
            {
                if (!projectText.Contains("hasp-srm-api", StringComparison.Ordinal))
                {
                    c.ChangeLine($"Add the dependency com.thales.sentinel:hasp-srm-api:10.4 (system scope, garrino/hasp-srm-api.jar) to {c.BuildFileName}");
                }

                if (addSeparateVendorSources && !projectText.Contains(VendorCodeFolder, StringComparison.Ordinal))
                {
                    c.ChangeLine($"Add {VendorCodeFolder} as an extra source folder to {c.BuildFileName} (build-helper-maven-plugin 3.6.0), so the vendor-code class is compiled from there");
                }
            }
        }
        else if (c.Inspection.BuildSystem == BuildSystem.Gradle)
        {
            if (!GradleEditor.TryEdit(projectText, c.BuildFileName.EndsWith(".kts", StringComparison.OrdinalIgnoreCase),
                "garrino/hasp-srm-api.jar", out blocks, out error, addSeparateVendorSources ? VendorCodeFolder : null))
            {
                c.Errors.Add(c.BuildFileName + ": " + error);
                return;
            }

            if (blocks.Count > 0)
            {
                if (!projectText.Contains("hasp-srm-api", StringComparison.Ordinal))
                {
                    c.ChangeLine("Add implementation files('garrino/hasp-srm-api.jar') to the dependencies of " + c.BuildFileName);
                }

                if (addSeparateVendorSources && !projectText.Contains(VendorCodeFolder, StringComparison.Ordinal))
                {
                    c.ChangeLine($"Add {VendorCodeFolder} as an extra source folder (sourceSets) to {c.BuildFileName}, so the vendor-code class is compiled from there");
                }
            }
        }
        else
        {
            c.Errors.Add("The Java project has neither a Maven pom.xml nor a Gradle build file.");
            return;
        }

        c.Modify(buildFile, blocks, "Make " + c.BuildFileName + " use the Sentinel GARRINO Java library", citations);
        c.CopyLine(string.Join(", ", runtimeImages) + " from the Sentinel GARRINO installation to the garrino folder",
            runtimeImages.Select(n => c.Rel("garrino/" + n)).ToArray());

        c.Create(vendorFile, VendorCodeFileGenerator.Java(c.Code.Reveal(), packageName, c.Nl),
            "Add the vendor code as a Java constant (generated on this computer, not sent to the AI)", true, citations);
        VendorCodeLine(c, vendorFile);

        c.Notes.AppendLine("Language: Java. The integration kit has already added the Sentinel GARRINO jar, the native libraries and the build-file dependency; do not change the build file.");
        c.Notes.AppendLine("Imports: `import Aladdin.Hasp;`, `import Aladdin.HaspStatus;` (also Aladdin.HaspTime, Aladdin.HaspApiVersion). Package name is capitalized: Aladdin.");
        c.Notes.AppendLine($"Vendor code: `GarrinoVendorCode.CODE` (package-private final class in {vendorFile}{(packageName is null ? "" : ", package " + packageName)}); use it only from classes in that same package. Pass it to hasp.login(...) and every other call that takes a vendor code. Never write, copy, print or log the value; you never need to open that file.");
        c.Notes.AppendLine("API style: `Hasp hasp = new Hasp(Hasp.HASP_DEFAULT_FID); hasp.login(GarrinoVendorCode.CODE); int status = hasp.getLastError();` compare with HaspStatus.HASP_STATUS_OK, call hasp.logout() when done; hasp.encrypt(byte[]) / hasp.decrypt(byte[]) work in place; memory is accessed with hasp.getSize(Hasp.HASP_FILEID_RW), hasp.read(Hasp.HASP_FILEID_RW, offset, buffer) and hasp.write(Hasp.HASP_FILEID_RW, offset, buffer), each followed by hasp.getLastError().");
        c.Notes.AppendLine("Run time: the JNI library HASPJava_x64.dll and hasp_windows_x64_" + c.Suffix + ".dll are in the project's garrino folder; the program must be started with -Djava.library.path=garrino (relative to the working directory) and garrino/hasp-srm-api.jar on the class path.");
        c.Runtime.Add("Start Java with -Djava.library.path=garrino (the folder with HASPJava_x64.dll and hasp_windows_x64_" + c.Suffix + ".dll; use a 64-bit Java).");
        c.Runtime.Add("Put garrino\\hasp-srm-api.jar on the class path: Maven's system-scope dependency is used for compiling but is not packed into the project jar. Example: java -Djava.library.path=garrino -cp \"target\\classes;garrino\\hasp-srm-api.jar\" " + (mainClass ?? "<main class>"));
        c.Runtime.Add("A Sentinel protection key (or license) that matches the vendor code must be attached to the computer; without it the login returns a 'key not found' status.");
    }

    // --- Python (ctypes wrappers + hasp_windows_x64.dll) ---

    /// <summary>The status constants that <paramref name="constantsPath"/> defines, as NAME=code.</summary>
    private static List<string> PythonStatusConstants(string constantsPath)
    {
        try
        {
            var text = File.ReadAllText(constantsPath);
            var marker = text.IndexOf("hasp_error_codes", StringComparison.Ordinal);
            if (marker < 0)
            {
                return new List<string>();
            }

            return PythonStatusLine.Matches(text[marker..]).Select(m => m.Groups[1].Value + "=" + m.Groups[2].Value)
                .Distinct(StringComparer.Ordinal).Take(200).ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new List<string>();
        }
    }

    /// <exception cref="IOException"/>
    private static void BuildPython(Context c)
    {
        var support = c.Garrino.GetLanguage(ProjectLanguage.Python);
        var library = support.BindingFiles.FirstOrDefault(f => f.Role == GarrinoFileRole.PythonModule
            && Path.GetFileName(f.Path).Equals("hasp_licensing_api_lib.py", StringComparison.OrdinalIgnoreCase));
        var constants = support.BindingFiles.FirstOrDefault(f => f.Role == GarrinoFileRole.PythonModule
            && Path.GetFileName(f.Path).Equals("hasp_constants.py", StringComparison.OrdinalIgnoreCase));
        var dll = support.BindingFiles.FirstOrDefault(f => f.Role == GarrinoFileRole.NativeDll
            && Path.GetFileName(f.Path).Equals("hasp_windows_x64_" + c.Suffix + ".dll", StringComparison.OrdinalIgnoreCase));
        if (library is null || constants is null || dll is null)
        {
            c.Errors.Add("The Sentinel GARRINO Python files (hasp_licensing_api_lib.py, hasp_constants.py or hasp_windows_x64_" + c.Suffix + ".dll) were not found.");
            return;
        }

        var libraryText = File.ReadAllText(library.Path);
        c.Nl = TextPatcher.DetectNewLine(libraryText);
        var libraryDllCalls = WinDllLine.Matches(libraryText).Count;
        if (libraryDllCalls != 1)
        {
            c.Errors.Add("hasp_licensing_api_lib.py does not contain the expected ctypes.WinDLL(\"./hasp_windows_x64_<suffix>.dll\") line exactly once, so it cannot be patched.");
            return;
        }

        var patchedLibrary = WinDllLine.Replace(libraryText,
            "ctypes.WinDLL(os.path.join(os.path.dirname(os.path.abspath(__file__)), \"hasp_windows_x64_" + c.Suffix + ".dll\"))");
        if (!Regex.IsMatch(patchedLibrary, @"^import os\s*$", RegexOptions.Multiline))
        {
            var importMatch = Regex.Match(patchedLibrary, @"^import ctypes[ \t]*(?=\r?$)", RegexOptions.Multiline);
            if (!importMatch.Success)
            {
                c.Errors.Add("hasp_licensing_api_lib.py has no `import ctypes` line, so it cannot be patched.");
                return;
            }

            patchedLibrary = patchedLibrary.Insert(importMatch.Index + importMatch.Length, c.Nl + "import os");
        }

        var libraryFolder = c.Rel("garrino/hasp_lib");
        var citations = new[] { CitationPythonSample, CitationPythonLibrary, CitationPythonReadme };
        c.Create(libraryFolder + "/hasp_licensing_api_lib.py", patchedLibrary,
            "Add the Sentinel GARRINO Python library; changed only so that the DLL is loaded from the folder of this file instead of the current directory (adds import os and a path in the WinDLL line)", false, CitationPythonLibrary, CitationPythonSample);
        c.Copy(libraryFolder + "/hasp_constants.py", constants.Path,
            "Add the Sentinel GARRINO Python constants", CitationPythonLibrary);
        c.Copy(libraryFolder + "/" + Path.GetFileName(dll.Path), dll.Path,
            "Add the native Sentinel GARRINO run-time library that the Python library loads", citations);

        var vendorCodeFile = c.ResolveVendorCodePath(c.Rel("garrino/vendor-code/hasp_vcode.py"), libraryFolder + "/hasp_vcode.py");
        c.Create(vendorCodeFile, VendorCodeFileGenerator.Python(c.Code.Reveal(), c.Nl),
            "Add the vendor code as a Python constant (generated on this computer, not sent to the AI)", true, CitationPythonVendorCode, CitationPythonSample);
        c.CopyLine("hasp_licensing_api_lib.py (with the DLL path made relative to the module), hasp_constants.py and " + Path.GetFileName(dll.Path) + " to garrino\\hasp_lib",
            libraryFolder + "/hasp_licensing_api_lib.py", libraryFolder + "/hasp_constants.py", libraryFolder + "/" + Path.GetFileName(dll.Path));
        VendorCodeLine(c, vendorCodeFile);

        var vendorDirectory = c.Local(vendorCodeFile[..vendorCodeFile.LastIndexOf('/')]);
        var keepHaspLibSeparate = vendorDirectory.Equals("garrino/hasp_lib", StringComparison.OrdinalIgnoreCase);
        c.Notes.AppendLine("Language: Python (64-bit, Windows). The integration kit has already added the Sentinel GARRINO Python files under garrino/hasp_lib and the vendor code module under " + vendorDirectory + "; do not change them and do not edit pyproject.toml for them.");
        c.Notes.AppendLine(keepHaspLibSeparate
            ? "Imports: add the folder garrino/hasp_lib (relative to the project root, built from os.path.dirname(os.path.abspath(__file__)) of a module in the project, not from the current directory) to sys.path before the imports, then:"
            : $"Imports: add the two folders garrino/hasp_lib and {vendorDirectory} (relative to the project root, built from os.path.dirname(os.path.abspath(__file__)) of a module in the project, not from the current directory) to sys.path before the imports. {vendorDirectory} is a plain folder of modules, not a package (its name has a hyphen, so it can't be imported as a package), so only its path is added to sys.path; then:");
        c.Notes.AppendLine("    import hasp_licensing_api_lib as hasp_api");
        c.Notes.AppendLine("    import hasp_constants");
        c.Notes.AppendLine("    from hasp_vcode import VENDOR_CODE");
        c.Notes.AppendLine($"Vendor code: `VENDOR_CODE` from {c.Local(vendorCodeFile)}; pass it to hasp_api.hasp_login(feature_id, VENDOR_CODE, handle) and to every other call that takes a vendor code. Never write, copy, print or log the value; you never need to open that file.");
        c.Notes.AppendLine("API style: ctypes wrappers with the same names as the C API (hasp_login, hasp_logout, hasp_encrypt, hasp_decrypt, hasp_read, hasp_write, hasp_get_size); they return a status that is compared with hasp_constants.HASP_STATUS_OK. A handle is a Python list that the call appends to: `handle = []; status = hasp_api.hasp_login(0, VENDOR_CODE, handle)` (feature 0 is the default feature), then `hasp_api.hasp_logout(handle)`. See the sample main.py for how buffers are created.");
        var statuses = PythonStatusConstants(constants.Path);
        if (statuses.Count > 0)
        {
            c.Notes.AppendLine("Status constants: hasp_constants defines exactly these status names (use only these, never invent another name): " + string.Join(", ", statuses) + "."
                + (statuses.Any(s => s.StartsWith("HASP_HASP_NOT_FOUND=", StringComparison.Ordinal)) ? " The status for a missing protection key is HASP_HASP_NOT_FOUND." : ""));
        }

        c.Notes.AppendLine("Run time: hasp_windows_x64_" + c.Suffix + ".dll is loaded from garrino/hasp_lib by the library itself; a 64-bit Python is required.");
        c.Runtime.Add("Use a 64-bit Python on Windows: the library loads garrino\\hasp_lib\\hasp_windows_x64_" + c.Suffix + ".dll.");
        c.Runtime.Add("A Sentinel protection key (or license) that matches the vendor code must be attached to the computer; without it the login returns a 'key not found' status.");
    }

    /// <summary>
    /// An GARRINO library file name that carries the vendor-code suffix:
    /// [lib]hasp_windows_[x64_]&lt;suffix&gt;.lib or .dll.
    /// </summary>
    private static readonly Regex SuffixFileName = new(
        @"^(?:lib)?hasp_windows_(?:x64_)?(?<suffix>[A-Za-z0-9]+)\.(?:lib|dll)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The ctypes.WinDLL line of the wrapper module that loads the run-time library by a relative path.</summary>
    private static readonly Regex WinDllLine = new(
        @"ctypes\.WinDLL\(\s*""\./hasp_windows_x64_[A-Za-z0-9]+\.dll""\s*\)", RegexOptions.CultureInvariant);

    /// <summary>A status constant assignment of the Python binding (HASP_OK, HASP_HASP_NOT_FOUND, ... followed by its code).</summary>
    private static readonly Regex PythonStatusLine = new(
        @"^[ \t]*(HASP_[A-Z0-9_]+)[ \t]*=[ \t]*(\d+)[ \t]*;?",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    internal static KitResult Failed(string message, string? suffix = null)
        => new() { Errors = new[] { message }, LibrarySuffix = suffix };

    // --- The plan --------------------------------------------------------------------------------

    private sealed class Context
    {
        public Context(ProjectInspection inspection, GarrinoInstallation garrino, string root, string suffix, VendorCode code, KitPlatform platform, string projectDirectory)
        {
            Inspection = inspection;
            Garrino = garrino;
            Root = root;
            Suffix = suffix;
            Code = code;
            Platform = platform;
            ProjectDir = projectDirectory;
        }

        public ProjectInspection Inspection { get; }
        public GarrinoInstallation Garrino { get; }
        public string Root { get; }
        public string Suffix { get; }
        public VendorCode Code { get; }
        public KitPlatform Platform { get; }
        public string ProjectDir { get; }
        public List<FileEdit> Edits { get; } = new();
        public List<string> Changes { get; } = new();
        public StringBuilder Notes { get; } = new();
        public List<string> Runtime { get; } = new();
        public List<string> Errors { get; } = new();
        public List<string> AlreadyPresent { get; } = new();
        public List<string> Replaced { get; } = new();
        public string? VendorCodeFile { get; private set; }
        public bool VendorCodeChanged { get; private set; }
        public bool VendorCodeInLegacyLocation { get; private set; }
        public string Nl { get; set; } = "\r\n";

        /// <summary>The path of a project file the kit adds, relative to the project's source folder.</summary>
        public string Rel(string path) => ProjectDir.Length == 0 ? path : ProjectDir + "/" + path;

        /// <summary>The path relative to the project's own folder (the inverse of Rel).</summary>
        public string Local(string relative)
            => ProjectDir.Length > 0 && relative.StartsWith(ProjectDir + "/", StringComparison.OrdinalIgnoreCase)
                ? relative[(ProjectDir.Length + 1)..]
                : relative;

        /// <summary>
        /// Where the vendor-code file goes: the new folder, unless the file does not exist there but an earlier
        /// integration's manifest recorded a kit file of that name, or one of the older locations holds it.
        /// Overwriting in the older place keeps existing builds working.
        /// </summary>
        public string ResolveVendorCodePath(string newRelative, params string[] legacyRelatives)
        {
            var path = newRelative;
            if (!File.Exists(FullPath(newRelative)))
            {
                var fileName = Path.GetFileName(newRelative);
                // The manifest remembers where the kit put the file before.
                string? remembered = null;
                foreach (var manifestRun in Inspection.EarlierIntegration?.Manifest?.Runs ?? Array.Empty<ManifestRun>())
                {
                    foreach (var file in manifestRun.Files)
                    {
                        var recordedPath = file.Path.Replace('\\', '/');
                        if (file.Origin == "kit" && Path.GetFileName(recordedPath).Equals(fileName, StringComparison.OrdinalIgnoreCase)
                            && !Path.IsPathRooted(recordedPath) && !recordedPath.Split('/').Contains("..")
                            && File.Exists(FullPath(recordedPath)))
                        {
                            remembered = recordedPath;
                        }
                    }
                }

                path = remembered ?? legacyRelatives.FirstOrDefault(r => File.Exists(FullPath(r))) ?? newRelative;
            }
            VendorCodeInLegacyLocation = !string.Equals(path, newRelative, StringComparison.OrdinalIgnoreCase);
            return path;
        }

        public string BuildFileName => Path.GetFileName(Inspection.BuildFile ?? "");
        public string FullPath(string relative) => Path.Combine(Inspection.SourceFolder, relative.Replace('/', Path.DirectorySeparatorChar));
        /// <exception cref="IOException"/>
        public string ReadProjectFile(string relative) => File.ReadAllText(FullPath(relative));
        public string GarrinoPath(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());
        public bool HasEdit(string relative) => Edits.Any(e => string.Equals(ChangeSet.NormalizeRelativePath(e.RelativePath), ChangeSet.NormalizeRelativePath(relative), StringComparison.OrdinalIgnoreCase));
        public bool IsReplaced(string relative) => Edits.Any(e => e.ReplacesExisting && string.Equals(ChangeSet.NormalizeRelativePath(e.RelativePath), ChangeSet.NormalizeRelativePath(relative), StringComparison.OrdinalIgnoreCase));
        public string Verb(string relative, string whenNew = "Copy") => !HasEdit(relative) ? "" : IsReplaced(relative) ? "Replace" : whenNew;

        public string CopyVerb(params string[] relatives)
        {
            var edited = relatives.Where(HasEdit).ToList();
            if (edited.Count == 0)
            {
                return "";
            }

            var replaced = edited.Count(IsReplaced);
            return replaced == 0 ? "Copy" : replaced == edited.Count ? "Replace" : "Copy or replace";
        }

        public void CopyLine(string text, params string[] relatives)
        {
            var verb = CopyVerb(relatives);
            if (verb.Length > 0)
            {
                Changes.Add(verb + " " + text);
            }
        }

        /// <exception cref="IOException"/>
        public void Copy(string relative, string source, string purpose, params string[] citations)
        {
            if (!File.Exists(source))
            {
                Errors.Add("The Sentinel GARRINO file '" + Path.GetRelativePath(Root, source) + "' was not found.");
                return;
            }

            var destination = FullPath(relative);
            string? replaces = null;
            if (File.Exists(destination))
            {
                if (PathSafety.FilesAreIdentical(source, destination))
                {
                    AlreadyPresent.Add(relative);
                    return;
                }

                replaces = PathSafety.Sha256HexOfFile(destination);
                Replaced.Add(relative);
            }

            Edits.Add(new FileEdit
            {
                RelativePath = relative,
                Action = EditAction.CopyFile,
                CopySourcePath = source,
                ReplacesExisting = replaces is not null,
                ExpectedOldSha256 = replaces,
                Origin = EditOrigin.Kit,
                Purpose = purpose,
                Citations = citations,
            });
        }

        /// <exception cref="IOException"/>
        public void CopyIfExists(string relative, string source, string purpose, params string[] citations)
        {
            if (File.Exists(source))
            {
                Copy(relative, source, purpose, citations);
            }
        }

        /// <exception cref="IOException"/>
        public void Create(string relative, string content, string purpose, bool secret, params string[] citations)
        {
            if (secret)
            {
                VendorCodeFile = relative;
            }

            var full = FullPath(relative);
            string? replaced = null;
            if (File.Exists(full))
            {
                replaced = PathSafety.Sha256HexOfFile(full);
                if (replaced == PathSafety.Sha256Hex(ChangePreview.BytesOfNewContent(content)))
                {
                    AlreadyPresent.Add(relative);
                    return;
                }

                Replaced.Add(relative);
                if (secret)
                {
                    VendorCodeChanged = true;
                }
            }

            Edits.Add(new FileEdit
            {
                RelativePath = relative,
                Action = EditAction.Create,
                NewContent = content,
                ContainsSecret = secret,
                ReplacesExisting = replaced is not null,
                ExpectedOldSha256 = replaced,
                Origin = EditOrigin.Kit,
                Purpose = purpose,
                Citations = citations,
            });
        }

        /// <exception cref="IOException"/>
        public void Modify(string relative, IReadOnlyList<SearchReplace> blocks, string purpose, params string[] citations)
        {
            if (blocks.Count == 0)
            {
                return;
            }

            Edits.Add(new FileEdit
            {
                RelativePath = relative,
                Action = EditAction.Modify,
                Blocks = blocks,
                Origin = EditOrigin.Kit,
                Purpose = purpose,
                Citations = citations,
            });
        }

        public void ChangeLine(string line) => Changes.Add(line);
    }
}
