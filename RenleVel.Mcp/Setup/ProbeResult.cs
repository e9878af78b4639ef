/*
 * Positional record holding a probe's kind, HTTP status and message.
 */
namespace RenleVel.Mcp.Setup;

internal sealed record ProbeResult(ProbeKind Kind, int? HttpStatus, string? Message,
    string? CatalogName = null, string? PluginVersion = null);
