using RenleVel.Core.Garrino.Kit;

namespace RenleVel.Core.Inspection;

/// <summary>
/// What the GARRINO Integration Assistant already knows about one project: the record of every run it
/// made in it and the files those runs wrote. A project can carry several records - one per run, so
/// a second run does not hide the first - and this is the combination of them. An assistant version
/// before records were kept in full manifests is still shown, from the marker files alone.
/// </summary>
public sealed record EarlierIntegration
{
    public string ManifestPath { get; init; }

    /// <summary>Set when a manifest was present but could not be read, so the state is still shown.</summary>
    public string? ManifestProblem { get; init; }

    /// <summary>The combined manifest of every recorded run.</summary>
    public IntegrationManifest? Manifest { get; init; }

    /// <summary>
    /// The marker files the integration left behind. Sufficient evidence that there are integration
    /// records, even when the combined manifest is missing.
    /// </summary>
    public IReadOnlyList<string> MarkerFiles { get; init; } = Array.Empty<string>();

    /// <summary>Files a run reused as they were (wrappers), which no longer carry a marker.</summary>
    public IReadOnlyList<string> ReusedCodeFiles { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A manifest whose run list is empty does not count as evidence on its own.
    /// </summary>
    public bool Exists => Manifest?.Runs is { Count: > 0 } || MarkerFiles.Count > 0 || ReusedCodeFiles.Count > 0;

    /// <summary>Which features were integrated, one line per feature.</summary>
    public IReadOnlyList<string> FeatureLines =>
        (Manifest?.Runs ?? Array.Empty<ManifestRun>()).SelectMany(r => r.Features.Select(f => Describe(f, r))).ToList();

    /// <summary>The files an earlier integration wrote, as project relative paths.</summary>
    public IReadOnlyList<string> CodeFiles
    {
        get
        {
            var files = new List<string>();
            foreach (var run in Manifest?.Runs ?? Array.Empty<ManifestRun>())
            {
                // Only files recorded with origin "ai" are listed from the manifest; other
                // recorded files are left out.
                files.AddRange(run.Files.Where(f => f.Origin == "ai").Select(f => f.Path));
            }
            files.AddRange(MarkerFiles);
            files.AddRange(ReusedCodeFiles);
            // Separators are unified and duplicates removed ignoring case, so a file named by both
            // a manifest and a marker, with different slashes or casing, appears once.
            return files.Select(f => f.Replace('\\', '/')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>The vendor code batch of the last run that recorded one.</summary>
    public string? LastVendorCodeBatch =>
        Manifest?.Runs.LastOrDefault(r => r.VendorCodeBatch.Length > 0)?.VendorCodeBatch;

    /// <summary>Where that vendor code was last read from.</summary>
    public string? LastVendorCodeSource =>
        Manifest?.Runs.LastOrDefault(r => r.VendorCodeSource.Length > 0)?.VendorCodeSource;

    /// <summary>Whether an earlier run keeps its session logged in until the application exits.</summary>
    public bool HasReusableSession =>
        (Manifest?.Runs ?? Array.Empty<ManifestRun>()).Any(r => r.Features.Any(f => f.LogoutTiming == "AtApplicationExit"));

    private static string Describe(ManifestFeature feature, ManifestRun run)
    {
        // Task names without a mapping are shown as recorded.
        var task = feature.Task switch
        {
            "LicenseCheck" => "license check",
            "EncryptDecrypt" => "encrypt and decrypt",
            "MemoryReadWrite" => "protection key memory read and write",
            _ => feature.Task,
        };

        // Blank fields are omitted. Example: task LicenseCheck, Feature ID 7, nothing else set,
        // gives "license check (Feature ID 7)".
        var parts = new List<string>
        {
            $"{task} (Feature ID {feature.FeatureId}" +
            (string.IsNullOrWhiteSpace(feature.Placement) ? "" : ", " + feature.Placement) +
            (string.IsNullOrWhiteSpace(feature.FailureBehaviour) ? "" : ", when no license is found: " + feature.FailureBehaviour) +
            (string.IsNullOrWhiteSpace(feature.LogoutTiming) ? "" : ", logout: " + feature.LogoutTiming) + ")",
        };
        // The time is shown as the stored text, and only when it is not blank.
        if (!string.IsNullOrWhiteSpace(run.TimeUtc)) parts.Add("integrated " + run.TimeUtc);
        return string.Join(", ", parts);
    }
}
