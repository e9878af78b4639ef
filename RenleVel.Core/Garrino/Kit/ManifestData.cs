using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenleVel.Core.Garrino.Kit;

/// <summary>
/// One copied file in an install run's manifest. <c>Change</c> — <c>Created</c>,
/// <c>Overwritten</c> or, for symbols, <c>Used</c>.
/// </summary>
public sealed record ManifestFile(string Path, string Sha256, string Origin, string Change);

/// <summary>
/// One feature of an install run. Every member after <see cref="FailureBehaviour"/> is
/// record-time expectation metadata, which is what a later <c>NoMatch</c> is judged against
/// (<see cref="KitDiagnostics"/>). Each defaults to "no such expectation", the right reading for
/// a manifest predating a member.
/// </summary>
public sealed record ManifestFeature
{
    public string Task { get; init; } = "";             // "CSV_CSVTask"
    public int FeatureId { get; init; }
    public string Placement { get; init; } = "";        // InjectOnly | HookExisting | ...
    public string FailureBehaviour { get; init; } = "";
    public string LogoutTiming { get; init; } = "";     // Immediate | BeforeCommitAndReset | BeforeEndSession | WhenHostAppExits
    public string SessionReuse { get; init; } = "NotApplicable"; // ForbiddenAfterReset | RequiredAfterReset | NotApplicable
}

/// <summary>
/// One automatic install run, as the assistant recorded it: what it explicitly requested and
/// what it copied.
/// </summary>
public sealed record ManifestRun
{
    public string RunId { get; init; } = "";            // "20260614-154008-APICall"
    public string TimeUtc { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public string GarrinoVersion { get; init; } = "";       // the version of the Sentinel GARRINO install the run used
    public string VendorCodeSource { get; init; } = ""; // Embedded | Folder
    public string VendorCodeBatch { get; init; } = "";
    public string LibrarySuffix { get; init; } = "";    // e.g. "0614154044Q3"
    public IReadOnlyList<ManifestFeature> Features { get; init; } = Array.Empty<ManifestFeature>();
    public IReadOnlyList<ManifestFile> Files { get; init; } = Array.Empty<ManifestFile>();
}
