using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenleVel.Mcp.Setup;

/// <summary>
/// A Claude Code settings file as a JSON document that keeps everything the
/// setup keys do not name.
/// </summary>
/// <remarks>
/// Parsing into a plain record is not an option here: serializing that record
/// back would drop every key the record does not name, and this file is the
/// one the user also holds.
/// </remarks>
internal sealed class ClaudeSettingsEditor
{
    /// <summary>The Read rules the setup owns: the vendor code stays out of Claude Code's reads.</summary>
    public static readonly string[] DenyRules = ["Read(**/*.hvc)", "Read(**/garrino/vendor-code/**)"];

    /// <summary>
    /// Comments and trailing commas are accepted on read so that a hand-edited file loads. They are
    /// not written back.
    /// </summary>
    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        // Paths and URLs are written readably; the default encoder would turn
        // characters such as & and + into escapes the reader then has to undo.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly string _file;
    private readonly JsonObject _root;
    private readonly JsonNode _original;

    private ClaudeSettingsEditor(string file, JsonObject root, bool existed)
    {
        _file = file;
        _root = root;
        FileExisted = existed;
        // Snapshot taken at load time. Changed compares against it, so an edit that restores the
        // original value counts as no change and Save writes nothing.
        _original = root.DeepClone();
    }

    /// <summary>Whether the file existed before this run.</summary>
    public bool FileExisted { get; }

    /// <summary>Whether any in-memory change is not yet written.</summary>
    public bool Changed => !JsonNode.DeepEquals(_root, _original);

    /// <summary>Opens the settings file, or starts an empty one when it does not exist.</summary>
    /// <exception cref="SettingsFormatException">The file holds no JSON object.</exception>
    public static ClaudeSettingsEditor Load(string file)
    {
        if (!File.Exists(file))
        {
            // FileExisted stays false here, and Save then moves the staged file into place instead
            // of replacing one.
            return new ClaudeSettingsEditor(file, new JsonObject(), existed: false);
        }

        var text = File.ReadAllText(file);
        if (string.IsNullOrWhiteSpace(text))
        {
            // A blank or whitespace-only file loads as an empty object instead of failing as
            // invalid JSON.
            return new ClaudeSettingsEditor(file, new JsonObject(), existed: true);
        }

        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(text, documentOptions: ReadOptions);
        }
        catch (JsonException ex)
        {
            throw new SettingsFormatException(
                $"The settings file {file} is not valid JSON ({ex.Message}). "
                + "It was not changed; fix it or remove the broken part, then run the setup again.");
        }

        // A top-level array, string or null is refused here before anything is edited.
        if (parsed is not JsonObject root)
        {
            throw new SettingsFormatException(
                $"The settings file {file} does not hold a JSON object. It was not changed.");
        }

        return new ClaudeSettingsEditor(file, root, existed: true);
    }

    /// <summary>
    /// Points the marketplace name at the catalog address with the helper as
    /// its login.
    /// </summary>
    /// <returns><c>added</c> or <c>replaced</c>, for the run's report.</returns>
    public string SetMarketplace(string catalogUrl, string helperPath)
    {
        var extraKnown = ObjectChild(_root, "extraKnownMarketplaces", create: true)!;
        // The key literal equals SetupConstants.MarketplaceName, and the two must stay in step.
        var existed = extraKnown.ContainsKey("norvevo-garrino");

        // Replaced outright rather than merged field by field: an entry the
        // admin withdrew must not keep a leftover field of its own.
        //
        // The login command goes in as a quoted path, whatever the install
        // folder's name holds: Claude Code parses headersHelper with a shell
        // split, and a space in a plain path would otherwise split the helper
        // away from its arguments.
        extraKnown["norvevo-garrino"] = new JsonObject
        {
            ["source"] = new JsonObject
            {
                ["source"] = "url",
                ["url"] = catalogUrl,
                ["headersHelper"] = $"\"{helperPath}\" auth header",
            },
            ["autoUpdate"] = true,
        };

        return existed ? "replaced" : "added";
    }

    /// <summary>Adds the setup's Read denies the file does not already hold.</summary>
    public IReadOnlyList<string> AddDenyRules()
    {
        var permissions = ObjectChild(_root, "permissions", create: true)!;
        // A JSON null for deny is treated as absent and replaced by an empty list.
        if (!permissions.TryGetPropertyValue("deny", out var denyNode) || denyNode is null)
        {
            denyNode = new JsonArray();
            permissions["deny"] = denyNode;
        }

        var deny = denyNode as JsonArray
            ?? throw new SettingsFormatException(
                $"In {_file}, permissions.deny is not a list. The file was not changed.");

        // Non-string entries map to null, so they never match a rule and stay in place untouched.
        // Comparison is ordinal, so a rule that differs only in case is added alongside it.
        var existing = deny
            .Select(n => n is JsonValue value && value.TryGetValue<string>(out var s) ? s : null)
            .ToHashSet(StringComparer.Ordinal);

        var added = new List<string>();
        foreach (var rule in DenyRules)
        {
            // A rule already present is skipped, so a second run adds nothing and leaves Changed
            // false.
            if (existing.Add(rule))
            {
                deny.Add(rule);
                added.Add(rule);
            }
        }

        // Only the rules this call added, in DenyRules order; the list is empty on a rerun.
        return added;
    }

    /// <summary>
    /// Takes the setup's own marketplace entry and its enabled flag out of the
    /// file, for the uninstall.
    /// </summary>
    /// <remarks>
    /// Only the garrino ones: the installed copy and the token are the caller's
    /// to remove or keep.
    /// </remarks>
    public (bool MarketplaceRemoved, bool PluginDisabled) RemoveMarketplace()
    {
        // With create false a missing parent is not created, so removing from a file without it
        // changes nothing. The keys match MarketplaceName and PluginId.
        var removedMarketplace = ObjectChild(_root, "extraKnownMarketplaces", create: false)
            ?.Remove("norvevo-garrino") ?? false;
        var removedEnabled = ObjectChild(_root, "enabledPlugins", create: false)
            ?.Remove("garrino@norvevo-garrino") ?? false;
        return (removedMarketplace, removedEnabled);
    }

    /// <summary>The value of an environment variable in the file, and whether it is a string.</summary>
    public (string? Value, bool IsText) GetEnv(string name)
    {
        var env = ObjectChild(_root, "env", create: false);
        if (env is null || !env.TryGetPropertyValue(name, out var node) || node is null)
        {
            return (null, false);
        }

        // A non-string value comes back as its JSON text with IsText false; a number 5 gives "5".
        return node is JsonValue value && value.TryGetValue<string>(out var s)
            ? (s, true)
            : (node.ToJsonString(), false);
    }

    /// <summary>Sets one string environment variable.</summary>
    public void SetEnv(string name, string value) =>
        ObjectChild(_root, "env", create: true)![name] = value;

    /// <summary>
    /// Writes the document back: the old file, copied byte-for-byte to a
    /// backup, then the new one written to a sibling file and moved into
    /// place. Nothing is written when nothing changed.
    /// </summary>
    /// <remarks>
    /// The document is re-serialised whole, so the file's comments and own
    /// layout do not survive in the new file — which is why the old file is
    /// backed up first.
    /// </remarks>
    /// <returns>The backup's path, or <c>null</c> when no backup was taken.</returns>
    public string? Save(DateTimeOffset now)
    {
        if (!Changed)
        {
            return null;
        }

        var directory = Path.GetDirectoryName(_file);
        if (!string.IsNullOrEmpty(directory))
        {
            // The settings folder may not exist yet on a first run.
            Directory.CreateDirectory(directory);
        }

        string? backup = null;
        if (File.Exists(_file))
        {
            // The backup name carries the caller's time to the second in yyyyMMdd-HHmmss form. A
            // second save within the same second gets -2, then -3, so no earlier backup is
            // overwritten.
            backup = _file + ".garrino-backup-" + now.ToString("yyyyMMdd-HHmmss");
            var n = 2;
            while (File.Exists(backup))
            {
                backup = _file + ".garrino-backup-" + now.ToString("yyyyMMdd-HHmmss") + "-" + n;
                n++;
            }

            File.Copy(_file, backup);
        }

        // The new document goes in complete under a sibling name and replaces
        // the old in one move, so a failure mid-write leaves the backup and
        // never a half-written settings file.
        var staged = _file + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            File.WriteAllText(staged, _root.ToJsonString(WriteOptions) + Environment.NewLine,
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            if (File.Exists(_file))
            {
                // File.Replace needs an existing destination, hence the branch. No second backup
                // is asked for because one was copied above.
                File.Replace(staged, _file, destinationBackupFileName: null);
            }
            else
            {
                File.Move(staged, _file);
            }
        }
        finally
        {
            // After a successful move the staged file is gone. It is left only when the write or
            // the move failed, and it is removed so no stray .tmp file remains.
            if (File.Exists(staged))
            {
                File.Delete(staged);
            }
        }

        return backup;
    }

    /// <summary>
    /// A JSON null counts as missing. A present value that is not an object throws, and since edits
    /// are in memory only until Save, the file on disk is untouched.
    /// </summary>
    private JsonObject? ObjectChild(JsonObject parent, string key, bool create)
    {
        if (!parent.TryGetPropertyValue(key, out var node) || node is null)
        {
            if (!create)
            {
                return null;
            }

            var child = new JsonObject();
            parent[key] = child;
            return child;
        }

        return node as JsonObject
            ?? throw new SettingsFormatException(
                $"In {_file}, \"{key}\" is not a JSON object. The file was not changed.");
    }
}

/// <summary>The settings file holds something this tool will not read into.</summary>
internal sealed class SettingsFormatException : Exception
{
    /// <summary>Creates the exception.</summary>
    public SettingsFormatException(string message)
        : base(message)
    {
    }
}
