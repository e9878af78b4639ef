using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenleVel.Core.Security;
using RenleVel.Core.Settings;

namespace RenleVel.Core.Logging;

/// <summary>The event log of one run, in a folder of its own that also holds the report and the safety records.</summary>
/// <remarks>
/// The run folders are under <c>sessions</c> beside the settings file, one per run named by its local start time.
/// The log is JSON lines: <c>{"time":…,"kind":…,"data":…}</c>. Every text in the data (values and names) passes
/// through the redactor before it is written, so a secret registered at any time never reaches the file.
/// </remarks>
public sealed class SessionLog
{
    /// <summary>The name of the log file in the run's folder.</summary>
    internal const string FileName = "session-log.jsonl";

    /// <summary>
    /// Enums are written by name and properties in camel case, so an event's data reads like the
    /// rest of the log.
    /// </summary>
    private static readonly JsonSerializerOptions DataOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly JsonWriterOptions WriterOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Keeps two runs started in the same second out of one folder.</summary>
    private static readonly object CreateGate = new();

    private readonly object _gate = new();
    private SecretRedactor _redactor = new();

    /// <summary>The run's folder.</summary>
    public string Folder { get; private init; } = "";

    /// <summary>The log file.</summary>
    public string Path { get; private init; } = "";

    /// <summary>A new run folder and log; everything written passes through <paramref name="redactor"/>.</summary>
    public static SessionLog Create(AppSettings settings, SecretRedactor redactor)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(redactor);
        string root = System.IO.Path.Combine(settings.Folder, "sessions");
        // The name has one-second resolution in local time. A second run in the same second gets
        // "-2", a third "-3", and so on.
        string name = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        string folder = System.IO.Path.Combine(root, name);
        // The existence check and the creation share one lock, so two threads cannot both take the
        // same free name. The lock covers this process only.
        lock (CreateGate)
        {
            for (int n = 2; Directory.Exists(folder); n++)
            {
                folder = System.IO.Path.Combine(root, name + "-" + n.ToString(CultureInfo.InvariantCulture));
            }
            Directory.CreateDirectory(folder);
        }
        return new SessionLog { Folder = folder, Path = System.IO.Path.Combine(folder, FileName), _redactor = redactor };
    }

    /// <summary>Writes one event of <paramref name="kind"/> (request, plan, build, ...) with its data.</summary>
    /// <remarks>The log is a record of the run and never stops it: a write the disk refuses is left out.</remarks>
    public void Write(string kind, object data)
    {
        // The whole line is built in memory first, outside the lock, so it reaches the file in a
        // single write and never half-formed.
        var line = new MemoryStream();
        using (var writer = new Utf8JsonWriter(line, WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteString("time", DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture));
            writer.WriteString("kind", _redactor.Redact(kind));
            writer.WritePropertyName("data");
            // The data is serialized to a JSON tree and then rewritten, so names produced by the
            // naming policy are redacted too.
            WriteRedacted(writer, JsonSerializer.SerializeToElement(data, DataOptions));
            writer.WriteEndObject();
        }
        line.WriteByte((byte)'\n');

        // The lock keeps lines from concurrent writes to this log from interleaving.
        lock (_gate)
        {
            try
            {
                // The file is opened per write and shared for reading, so it can be read while the
                // run goes on. Append creates it on the first write.
                using var file = new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.Read);
                line.WriteTo(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private void WriteRedacted(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    writer.WritePropertyName(_redactor.Redact(property.Name));
                    WriteRedacted(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    WriteRedacted(writer, item);
                }
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                // GetString is non-null for a String element.
                writer.WriteStringValue(_redactor.Redact(element.GetString()!));
                break;
            default:
                // Numbers, booleans and null are copied unchanged; only strings and names pass
                // through the redactor.
                element.WriteTo(writer);
                break;
        }
    }
}
