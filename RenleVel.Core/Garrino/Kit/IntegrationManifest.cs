using System.Text.Encodings.Web;
using System.Text.Json;

namespace RenleVel.Core.Garrino.Kit;

/// <summary>The project's record of assistant runs, <c>garrino/garrino-integration.json</c>; never holds the vendor code.</summary>
/// <remarks>
/// The file is one JSON object, <c>{ "runs": [ ... ] }</c>, each run a <see cref="ManifestRun"/> in camelCase. A member
/// the file lacks (a manifest written before the member existed) reads as its default.
/// </remarks>
public sealed class IntegrationManifest
{
    /// <summary>The batch of the vendor code that the Sentinel GARRINO samples carry: the demo vendor code.</summary>
    private const string SampleBatch = "DEMOMA";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public IReadOnlyList<ManifestRun> Runs { get; init; } = [];

    /// <summary>The vendor-code batch named by a vendor-code source (e.g. <c>DEMOMA</c>).</summary>
    public static string BatchNameOf(string? vendorCodeSource, bool isSample = false)
    {
        if (isSample)
        {
            return SampleBatch;
        }

        if (string.IsNullOrWhiteSpace(vendorCodeSource))
        {
            return "";
        }

        // The file name without its extension (the path may be a Windows one on any system).
        var name = vendorCodeSource.Trim().Trim('"');
        name = name[(name.LastIndexOfAny(['\\', '/']) + 1)..];
        var dot = name.LastIndexOf('.');
        return (dot > 0 ? name[..dot] : name).ToUpperInvariant();
    }

    /// <summary>Reads the manifest, or says what is wrong with it.</summary>
    public static bool TryParse(string json, out IntegrationManifest? manifest, out string? problem)
    {
        manifest = null;
        Stored? stored;
        try
        {
            stored = JsonSerializer.Deserialize<Stored>(json, JsonOptions);
        }
        catch (JsonException e)
        {
            problem = $"The manifest is not valid JSON ({e.Message}).";
            return false;
        }

        if (stored is null)
        {
            problem = "The manifest is empty.";
            return false;
        }

        // Nulls in the file read as the defaults, so that nobody meets a null member.
        manifest = new IntegrationManifest
        {
            Runs = (stored.Runs ?? []).OfType<ManifestRun>().Select(r => r with
            {
                RunId = r.RunId ?? "",
                TimeUtc = r.TimeUtc ?? "",
                AppVersion = r.AppVersion ?? "",
                GarrinoVersion = r.GarrinoVersion ?? "",
                VendorCodeSource = r.VendorCodeSource ?? "",
                VendorCodeBatch = r.VendorCodeBatch ?? "",
                LibrarySuffix = r.LibrarySuffix ?? "",
                Features = (r.Features ?? []).OfType<ManifestFeature>().Select(f => f with
                {
                    Task = f.Task ?? "",
                    Placement = f.Placement ?? "",
                    FailureBehaviour = f.FailureBehaviour ?? "",
                    LogoutTiming = f.LogoutTiming ?? "",
                    SessionReuse = f.SessionReuse ?? "NotApplicable",
                }).ToList(),
                Files = (r.Files ?? []).OfType<ManifestFile>().Where(f => !string.IsNullOrWhiteSpace(f.Path))
                    .Select(f => f with { Sha256 = f.Sha256 ?? "", Origin = f.Origin ?? "", Change = f.Change ?? "" }).ToList(),
            }).ToList(),
        };
        problem = null;
        return true;
    }

    /// <summary>A copy with <paramref name="run"/> added, replacing a run with the same id.</summary>
    public IntegrationManifest WithRun(ManifestRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var runs = Runs.ToList();
        var index = runs.FindIndex(r => r.RunId == run.RunId);
        if (index >= 0)
        {
            runs[index] = run;
        }
        else
        {
            runs.Add(run);
        }

        return new IntegrationManifest { Runs = runs };
    }

    public string ToJson(string newLine)
        => JsonSerializer.Serialize(new Stored { Runs = Runs }, new JsonSerializerOptions(JsonOptions) { NewLine = newLine }) + newLine;

    /// <summary>The file's shape.</summary>
    private sealed class Stored
    {
        public IReadOnlyList<ManifestRun?>? Runs { get; init; }
    }
}
