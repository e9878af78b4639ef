using RenleVel.Core.Planning;
using RenleVel.Core.Security;

namespace RenleVel.Core.Garrino.Kit;

/// <summary>The Visual C++ platform the kit prepares libraries for.</summary>
public enum KitPlatform
{
    X64,
    Win32,
}

/// <summary>What <see cref="GarrinoIntegrationKit.Prepare"/> is told besides the project and the installation.</summary>
public sealed class KitOptions
{
    /// <summary>The vendor-code file (<c>.hvc</c>) or an earlier generated source holding it.</summary>
    public string? VendorCodeSource { get; init; }

    /// <summary>The library suffix; null picks it from the vendor code or the installation.</summary>
    public string? LibrarySuffix { get; init; }

    /// <summary>null picks it from the project.</summary>
    public KitPlatform? Platform { get; init; }

    /// <summary>The vendor-code batch of an earlier run, to warn when it changes.</summary>
    public string? PreviousVendorCodeBatch { get; init; }
}

/// <summary>What the kit plans for a project; nothing is written yet.</summary>
public sealed class KitResult
{
    /// <summary>True when there are no <see cref="Errors"/>.</summary>
    public bool Succeeded => Errors.Count == 0;

    public IReadOnlyList<FileEdit> Edits { get; init; } = [];

    /// <summary>The project paths the kit writes; the AI may not edit them.</summary>
    public IReadOnlyList<string> OwnedPaths => Edits.Select(e => ChangeSet.NormalizeRelativePath(e.RelativePath)).ToList();

    /// <summary>One line per change of the project (build file, package sources).</summary>
    public IReadOnlyList<string> ProjectChanges { get; init; } = [];

    /// <summary>What the AI is told about the kit's files.</summary>
    public string AiIntegrationNotes { get; init; } = "";

    public IReadOnlyList<string> RuntimeNotes { get; init; } = [];

    public IReadOnlyList<string> Errors { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];

    public VendorCode? VendorCode { get; init; }

    public string? LibrarySuffix { get; init; }

    /// <summary>Files already in the project exactly as the kit would write them.</summary>
    public IReadOnlyList<string> AlreadyPresent { get; init; } = [];

    /// <summary>Files in the project that the kit replaces.</summary>
    public IReadOnlyList<string> Replaced { get; init; } = [];

    /// <summary>The project-relative vendor-code file.</summary>
    public string? VendorCodeFile { get; init; }

    public bool VendorCodeChanged { get; init; }

    /// <summary>The vendor-code file stays where an earlier run put it.</summary>
    public bool VendorCodeInLegacyLocation { get; init; }
}
