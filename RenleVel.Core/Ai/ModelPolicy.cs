using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RenleVel.Core.Ai;

/// <summary>A model the policy file allows for one backend, and the end date of its agreement, if any.</summary>
public sealed record PolicyModel(string Id, DateOnly? ValidUntil);

/// <summary>
/// What a gateway's data policy allows, read from model-policy.json beside the application.
///
/// A gateway without an entry has all its models blocked. allowAllModels allows every model
/// of a gateway, and an explicit list — each model with the "valid until" date of its
/// zero-retention agreement — allows only those.
/// </summary>
public sealed class ModelPolicy
{
    public const string FileName = "model-policy.json";

    /// <summary>
    /// Backend names are matched case-insensitively, and a repeated name keeps its last entry.
    /// </summary>
    private readonly Dictionary<string, BackendEntry> _backends = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null problem means the file is usable.
    /// </summary>
    private ModelPolicy(string problem) => Problem = problem;

    /// <summary>Why the whole file is not usable (nowhere to read the file, or it is invalid); null when it is usable.</summary>
    public string? Problem { get; private set; }

    /// <summary>The model-policy.json beside the running application; Load(null) reads it.</summary>
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, FileName);

    /// <summary>
    /// Reads the policy file at <paramref name="path"/> — or model-policy.json beside the
    /// running application when it is not given. An unreadable file blocks every model and
    /// gives the reason, exactly like invalid content.
    /// </summary>
    public static ModelPolicy Load(string? path = null)
    {
        var file = path ?? DefaultPath;
        string json;
        try
        {
            // File.Exists also returns false when the path can't be checked, and that case is
            // reported as not found.
            if (!File.Exists(file))
                return new ModelPolicy($"The model policy file {FileName} was not found next to the application, so every model is blocked.");
            json = File.ReadAllText(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here; any other exception reaches the caller.
            return new ModelPolicy($"The model policy file {FileName} could not be read ({ex.GetType().Name}), so every model is blocked.");
        }
        return Parse(json);
    }

    /// <summary>A usable policy from the file content; an invalid file blocks every model and gives the reason.</summary>
    public static ModelPolicy Parse(string json)
    {
        // On an error this object is discarded, so entries read before the bad one never allow
        // anything.
        var policy = new ModelPolicy(null);
        try
        {
            using var document = JsonDocument.Parse(json);
            var backends = document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("backends", out var b) && b.ValueKind == JsonValueKind.Object
                ? b
                : throw new FormatException("The \"backends\" object is missing.");

            foreach (var property in backends.EnumerateObject())
                policy._backends[property.Name] = ReadBackend(property.Value);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return new ModelPolicy($"The model policy file {FileName} is invalid ({ex.Message}), so every model is blocked.");
        }
        return policy;
    }

    private static BackendEntry ReadBackend(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new FormatException("A backend entry must be an object.");

        // Without allowAllModels or allowedModels, a backend that has an entry still blocks every
        // model.
        var allowAll = false;
        if (element.TryGetProperty("allowAllModels", out var all))
        {
            // Every other shape is unreadable, even a "true" inside a string.
            if (all.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new FormatException("allowAllModels must be true or false.");
            allowAll = all.GetBoolean();
        }

        // Ids are matched case-insensitively; a repeated id keeps the date of its last entry.
        var models = new Dictionary<string, DateOnly?>(StringComparer.OrdinalIgnoreCase);
        if (element.TryGetProperty("allowedModels", out var list))
        {
            if (list.ValueKind != JsonValueKind.Array)
                throw new FormatException("allowedModels must be a list.");
            foreach (var entry in list.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object
                    || !entry.TryGetProperty("id", out var id)
                    || id.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(id.GetString()))
                    throw new FormatException("Every allowed model needs an id.");

                DateOnly? validUntil = null;
                // A missing or null validUntil means the agreement has no end date.
                if (entry.TryGetProperty("validUntil", out var date) && date.ValueKind != JsonValueKind.Null)
                {
                    // The format must match exactly, so "2026-1-5" is rejected.
                    if (date.ValueKind != JsonValueKind.String
                        || !DateOnly.TryParseExact(date.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                        throw new FormatException("validUntil must be a date such as 2026-12-31.");
                    validUntil = parsed;
                }

                // Ids are stored trimmed, and Evaluate also trims its input, so " x " finds "x".
                models[id.GetString()!.Trim()] = validUntil;
            }
        }
        return new BackendEntry(allowAll, models);
    }

    /// <summary>Whether <paramref name="modelId"/> may be used with backend <paramref name="backendId"/>, and why not.</summary>
    public (bool Allowed, string? Reason) Evaluate(string backendId, string modelId, DateOnly today)
    {
        backendId ??= string.Empty; modelId ??= string.Empty;
        // A file problem blocks every backend, whatever entries it has.
        if (Problem is not null)
            return (false, Problem);

        if (!_backends.TryGetValue(backendId, out var backend))
            return (false, "The model policy has no entry for the backend '" + backendId + "', so its models are blocked.");

        // allowAllModels overrides the list, including any expired dates.
        if (backend.AllowAll)
            return (true, null);

        var id = modelId.Trim();
        // An empty or whitespace-only id is never looked up and gets the general refusal.
        if (id.Length > 0 && backend.Models.TryGetValue(id, out var validUntil))
        {
            // The end date is inclusive: with validUntil 2026-12-31, the model is allowed on
            // 2026-12-31 and blocked from 2027-01-01.
            if (validUntil is null || today <= validUntil.Value)
                return (true, null);
            return (false, "This model can't be used because its zero-retention agreement ended on "
                           + validUntil.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ". " + ListHint(backendId));
        }
        return (false, "This model may train on requests or its data policy is unknown, so it can't be used. " + ListHint(backendId));
    }

    /// <summary>
    /// False when the file is unusable, even when the backend's entry allows all models.
    /// </summary>
    public bool AllowsAllModels(string backendId)
        => Problem is null && _backends.TryGetValue(backendId ?? string.Empty, out var backend) && backend.AllowAll;

    /// <summary>The listed models of a backend, sorted by id.</summary>
    public IReadOnlyList<PolicyModel> ListedModels(string backendId)
        => Problem is null && _backends.TryGetValue(backendId ?? string.Empty, out var backend)
            ? backend.Models.Select(m => new PolicyModel(m.Key, m.Value)).OrderBy(m => m.Id, StringComparer.OrdinalIgnoreCase).ToList()
            : Array.Empty<PolicyModel>();

    /// <summary>
    /// Only this backend id gets a display name; any other id is shown as given.
    /// </summary>
    private static string ListHint(string backendId)
        => $"Allowed {(string.Equals(backendId, "opencode-go", StringComparison.OrdinalIgnoreCase) ? "OpenCode Go" : backendId)} models are listed in {FileName}.";

    private sealed record BackendEntry(bool AllowAll, Dictionary<string, DateOnly?> Models);
}
