using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenleVel.Mcp.Hooks;

/// <summary>
/// One hook's answer, and the JSON Claude Code reads back from standard output (the hook always exits 0).
/// A PreToolUse hook denies the tool call; the Stop hook blocks the end of the turn. Either way Claude reads
/// the reason, so it says what to do instead.
/// </summary>
internal sealed record HookDecision(HookVerdict Verdict, string? Reason)
{
    /// <summary>
    /// Deny and Block need different shapes. PreToolUse reads its answer under hookSpecificOutput,
    /// while Stop reads a top-level decision and reason. Allow, or any other verdict, gives null.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        // The reason is read by Claude and by people in the transcript: kept readable.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Lets the action go ahead: nothing is printed.</summary>
    public static HookDecision Allow { get; } = new(HookVerdict.Allow, null);

    /// <summary>Denies a tool call (PreToolUse), with the reason Claude is shown.</summary>
    public static HookDecision Deny(string reason) => new(HookVerdict.Deny, reason);

    /// <summary>Keeps the turn from ending (Stop), with the reason Claude is shown.</summary>
    public static HookDecision Block(string reason) => new(HookVerdict.Block, reason);

    /// <summary>The JSON for standard output, or null when nothing is to be printed.</summary>
    public string? ToJson()
    {
        JsonObject? answer = Verdict switch
        {
            HookVerdict.Deny => new JsonObject
            {
                ["hookSpecificOutput"] = new JsonObject
                {
                    ["hookEventName"] = "PreToolUse",
                    ["permissionDecision"] = "deny",
                    ["permissionDecisionReason"] = Reason,
                },
            },
            HookVerdict.Block => new JsonObject
            {
                ["decision"] = "block",
                ["reason"] = Reason,
            },
            _ => null,
        };
        // A null answer stays null, so nothing is printed for Allow. A null Reason is written as a
        // JSON null.
        return answer?.ToJsonString(WriteOptions);
    }
}
