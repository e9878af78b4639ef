using System.Text;
using System.Text.Json;
using RenleVel.Service;

namespace RenleVel.Mcp.Hooks;

/// <summary>
/// What a hook handler needs from the payload Claude Code passes on stdin: which tool
/// runs, where, the arguments it passed, and whether the stop hook already blocked once.
/// </summary>
internal sealed record HookInput(string ToolName, string Cwd, bool StopHookActive, JsonElement ToolInput)
{
    /// <summary>
    /// Parses the stdin payload. The whole payload is one JSON object; the arguments sit in
    /// <c>tool_input</c>. Fields that are absent or not of the expected kind read back as
    /// null — a handler treats that like no answer.
    /// </summary>
    public static HookInput Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        // An array or scalar payload parses fine but is rejected here; the runner catches the
        // JsonException and allows the action.
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("The hook input is not a JSON object.");
        }

        // The element outlives the document, so the arguments are cloned out of it.
        JsonElement toolInput = root.TryGetProperty("tool_input", out JsonElement value)
            ? value.Clone()
            : default;
        // Only a JSON true counts; the string "true" or the number 1 reads as false.
        bool stopHookActive = root.TryGetProperty("stop_hook_active", out JsonElement active)
            && active.ValueKind == JsonValueKind.True;

        return new HookInput(
            Text(root, "tool_name"),
            Text(root, "cwd"),
            stopHookActive,
            toolInput);
    }

    /// <summary>
    /// The string the tool passed under the first of the given names, or null when none of
    /// them is there.
    /// </summary>
    public string? ToolString(params string[] names)
    {
        // A payload without tool_input leaves ToolInput as default, whose kind is Undefined, so it
        // also lands here.
        if (ToolInput.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The names are tried in order; a non-string value under an earlier name falls through to
        // the next name.
        foreach (string name in names)
        {
            if (ToolInput.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }

        return null;
    }

    private static string? Text(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
