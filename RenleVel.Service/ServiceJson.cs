/*
 * Holds one shared serializer configuration and a helper that serializes with it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenleVel.Service;

/// <summary>Shared JSON configuration: snake_case enums, camelCase properties, no nulls written.</summary>
public static class ServiceJson
{
    /// <summary>
    /// System.Text.Json locks options after first use, so every setting must be made in this
    /// initializer.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new SnakeCaseEnumConverter() },
    };

    /// <summary>
    /// Null properties are dropped, so an AnswerInput whose OptionId is null has no such key in the
    /// output.
    /// </summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
}
