using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenleVel.Service;

/// <summary>
/// Serialises enums as their snake_case names,
/// without needing [JsonStringEnumMemberName] on each value.
/// </summary>
public sealed class SnakeCaseEnumConverter : JsonStringEnumConverter
{
    /// <summary>
    /// With integer values refused, a numeric enum in incoming JSON fails instead of mapping.
    /// </summary>
    public SnakeCaseEnumConverter()
        : base(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false) { }
}
