using System.Text;
using RenleVel.Core.Ai;
using RenleVel.Core.Planning;

namespace RenleVel.Core.Settings;

/// <summary>
/// The user settings file (INI): tool paths, the GARRINO folder, the backup root and the AI backends.
/// Any other backend keeps its values under its id (<c>-</c> as <c>_</c>) through <see cref="Get"/>/<see cref="Set"/>.
/// </summary>
/// <remarks>
/// Every property is a view of one <c>[section] key</c> of the file, so <see cref="Save"/> writes back every
/// section and key that was read, also those this class does not know. Section and key names ignore case.
/// </remarks>
public sealed class AppSettings
{
    /// <summary>The folder under the user's local application data that holds the settings file.</summary>
    private const string FolderName = "GARRINO Integration Assistant";

    private const string FileName = "settings.ini";

    /// <summary>
    /// Checked for membership only; any other text normalizes to "Default".
    /// </summary>
    private static readonly string[] Efforts = ["none", "minimal", "low", "medium", "high", "xhigh", "max"];

    /// <summary>The sections in file order, each with its keys in file order.</summary>
    private readonly List<(string Name, List<(string Key, string Value)> Keys)> _sections = [];

    /// <summary>Where the settings file is kept by default.</summary>
    /// <remarks>Never throws (it is read in field initializers): when no application-data folder can be had, the temp folder stands in.</remarks>
    public static string DefaultPath
    {
        get
        {
            try
            {
                // DoNotVerify: off Windows the folder may not exist yet, and the path must still be absolute.
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
                // An empty result means the folder is not defined here; the user profile and then
                // the temp folder stand in.
                if (string.IsNullOrEmpty(root))
                {
                    root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
                }
                if (string.IsNullOrEmpty(root))
                {
                    root = System.IO.Path.GetTempPath();
                }
                // GetFullPath makes a relative root absolute against the current directory.
                return System.IO.Path.GetFullPath(System.IO.Path.Combine(root, FolderName, FileName));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any failure in the lookups ends here, so the getter never throws;
                // OutOfMemoryException still propagates.
                return System.IO.Path.Combine(System.IO.Path.GetTempPath(), FolderName, FileName);
            }
        }
    }

    /// <summary>The file these settings were loaded from and are saved to.</summary>
    public string Path { get; private set; } = "";

    /// <summary>[tools] java_home.</summary>
    public string? JavaHome { get => Optional("tools", "java_home"); set => SetOptional("tools", "java_home", value); }

    /// <summary>[tools] msbuild_path.</summary>
    public string? MsbuildPath { get => Optional("tools", "msbuild_path"); set => SetOptional("tools", "msbuild_path", value); }

    /// <summary>[tools] maven_path.</summary>
    public string? MavenPath { get => Optional("tools", "maven_path"); set => SetOptional("tools", "maven_path", value); }

    /// <summary>[tools] gradle_path.</summary>
    public string? GradlePath { get => Optional("tools", "gradle_path"); set => SetOptional("tools", "gradle_path", value); }

    /// <summary>[tools] python_path.</summary>
    public string? PythonPath { get => Optional("tools", "python_path"); set => SetOptional("tools", "python_path", value); }

    /// <summary>[garrino] install_dir; null looks in the registry and the default folder.</summary>
    public string? GarrinoInstallDir { get => Optional("garrino", "install_dir"); set => SetOptional("garrino", "install_dir", value); }

    /// <summary>Where backup copies go: [backup] root, by default the folder <c>backups</c> beside the settings file.</summary>
    public string BackupRoot
    {
        // The default follows Folder, so settings loaded from another path keep backups beside
        // that file; a blank value counts as missing.
        get => Optional("backup", "root") ?? System.IO.Path.Combine(Folder, "backups");
        set => SetOptional("backup", "root", value);
    }

    /// <summary>The id of the chosen AI backend ([ai] provider), or null for the default.</summary>
    public string? Provider { get => Optional("ai", "provider"); set => SetOptional("ai", "provider", value); }

    /// <summary>[synapse] base_url; empty until it is set.</summary>
    public string SynapseBaseUrl { get => Get("synapse", "base_url", ""); set => Set("synapse", "base_url", value ?? ""); }

    /// <summary>Hosts reached without the proxy, as one list: [synapse] no_proxy.</summary>
    public string SynapseNoProxyHosts { get => Get("synapse", "no_proxy", ""); set => Set("synapse", "no_proxy", value ?? ""); }

    /// <summary>[synapse] model.</summary>
    public string SynapseModel { get => Get("synapse", "model", ""); set => Set("synapse", "model", value ?? ""); }

    /// <summary>[synapse] effort, always as <see cref="NormalizeEffort"/> gives it.</summary>
    public string SynapseEffort { get => NormalizeEffort(Get("synapse", "effort", "")); set => Set("synapse", "effort", NormalizeEffort(value)); }

    /// <summary><see cref="Ai.ModelListFilter"/> rule lines for the model list: [synapse] model_filters, joined with
    /// <see cref="ModelListFilter.StorageSeparator"/>; <see cref="ModelListFilter.DefaultPatterns"/> while the key is missing.</summary>
    public IReadOnlyList<string> SynapseModelFilters
    {
        // Only a missing key gives the defaults; a stored value, even an empty one, is parsed.
        get => Find("synapse", "model_filters") is { } stored ? ModelListFilter.SplitStored(stored) : ModelListFilter.DefaultPatterns;
        set => Set("synapse", "model_filters", ModelListFilter.JoinForStorage(value ?? []));
    }

    /// <summary>[synapse] latest_only: only the newest version of each model is listed (the default).</summary>
    public bool SynapseLatestModelsOnly
    {
        // Anything bool.TryParse refuses, such as "yes", reads as true, so a damaged value keeps
        // the default.
        get => !bool.TryParse(Get("synapse", "latest_only", "true"), out bool latest) || latest;
        set => Set("synapse", "latest_only", value ? "true" : "false");
    }

    /// <summary>[opencode_go] base_url; by default the address of the OpenCode Go service.</summary>
    public string OpenCodeGoBaseUrl { get => Get("opencode_go", "base_url", "https://opencode.ai/zen/go/v1/"); set => Set("opencode_go", "base_url", value ?? ""); }

    /// <summary>[opencode_go] model.</summary>
    public string OpenCodeGoModel { get => Get("opencode_go", "model", ""); set => Set("opencode_go", "model", value ?? ""); }

    /// <summary>[opencode_go] effort, always as <see cref="NormalizeEffort"/> gives it.</summary>
    public string OpenCodeGoEffort { get => NormalizeEffort(Get("opencode_go", "effort", "")); set => Set("opencode_go", "effort", NormalizeEffort(value)); }

    /// <summary>The folder of the settings file.</summary>
    internal string Folder => System.IO.Path.GetDirectoryName(Path.Length > 0 ? Path : DefaultPath) ?? ".";

    /// <summary>The canonical effort text; "Default" means none is sent.</summary>
    /// <remarks>The levels the APIs take (<c>low</c>, <c>medium</c>, <c>high</c>, ...) in lower case; nothing, "Default"
    /// and any unknown text give "Default", so no request is sent with an effort the service would refuse.</remarks>
    public static string NormalizeEffort(string? effort)
    {
        // " High " gives "high"; "Default", "ultra" and null give "Default".
        string text = (effort ?? "").Trim().ToLowerInvariant();
        return Array.IndexOf(Efforts, text) >= 0 ? text : "Default";
    }

    /// <summary>Loads the file at <paramref name="path"/> (default <see cref="DefaultPath"/>); a missing file gives the defaults.</summary>
    /// <exception cref="FormatException">A line of the file is neither a section, a key, a comment nor empty.</exception>
    public static AppSettings Load(string? path = null)
    {
        // Made absolute once, so Folder and Save keep pointing at the same file if the current
        // directory changes.
        var settings = new AppSettings { Path = System.IO.Path.GetFullPath(string.IsNullOrWhiteSpace(path) ? DefaultPath : path) };
        settings.Reload();
        return settings;
    }

    /// <summary>Reads the file again.</summary>
    public void Reload()
    {
        // Parsed into a new list and swapped in at the end, so an exception leaves the loaded
        // values untouched.
        var sections = new List<(string Name, List<(string Key, string Value)> Keys)>();
        if (File.Exists(Path))
        {
            List<(string Key, string Value)>? current = null;
            string[] lines = File.ReadAllLines(Path);
            for (int i = 0; i < lines.Length; i++)
            {
                // Only a line that starts with ';' or '#' is a comment; a ';' after a value is
                // part of the value.
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] is ';' or '#')
                {
                    continue;
                }
                if (line[0] == '[' && line[^1] == ']')
                {
                    string name = line[1..^1].Trim();
                    // A repeated header continues the earlier section, so keys from both merge; a
                    // missing section gives a default tuple with null Keys.
                    current = sections.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Keys;
                    if (current is null)
                    {
                        current = [];
                        sections.Add((name, current));
                    }
                    continue;
                }
                int equals = line.IndexOf('=');
                // No '=', an empty key or a key before any header is refused; the message counts
                // lines from 1.
                if (equals <= 0 || current is null)
                {
                    throw new FormatException($"Line {i + 1} of the settings file '{Path}' is not a setting (key = value) inside a [section].");
                }
                // For a duplicate key the later value wins, and the first spelling of the key
                // stays.
                Put(current, line[..equals].Trim(), line[(equals + 1)..].Trim());
            }
        }
        // _sections is readonly, so it is refilled rather than replaced.
        _sections.Clear();
        _sections.AddRange(sections);
    }

    /// <summary>Writes the whole file.</summary>
    public void Save()
    {
        var text = new StringBuilder();
        // Sections with no keys are not written, and comments and blank lines from the file are
        // not kept.
        foreach (var (name, keys) in _sections.Where(s => s.Keys.Count > 0))
        {
            // A blank line goes between sections, none before the first.
            if (text.Length > 0)
            {
                text.Append(Environment.NewLine);
            }
            text.Append('[').Append(name).Append(']').Append(Environment.NewLine);
            foreach (var (key, value) in keys)
            {
                // Values read back trimmed, so the " = " spacing round-trips.
                text.Append(key).Append(" = ").Append(value).Append(Environment.NewLine);
            }
        }
        // On the first save the folder may not exist yet.
        Directory.CreateDirectory(Folder);
        // UTF-8 without a byte order mark.
        PathSafety.WriteAtomic(Path, new UTF8Encoding(false).GetBytes(text.ToString()), replace: true);
    }

    /// <summary>The value of <paramref name="key"/> in <paramref name="section"/>, or <paramref name="fallback"/>.</summary>
    public string Get(string section, string key, string fallback) => Find(section, key) ?? fallback;

    /// <summary>Sets <paramref name="key"/> in <paramref name="section"/> (both made when missing); kept in memory until <see cref="Save"/>.</summary>
    public void Set(string section, string key, string value)
    {
        // A new section is added at the end with the name as given.
        var keys = KeysOf(section);
        if (keys is null)
        {
            keys = [];
            _sections.Add((section, keys));
        }
        // A value is one line of the file.
        Put(keys, key, (value ?? "").ReplaceLineEndings(" ").Trim());
    }

    /// <summary>Takes <paramref name="key"/> out of <paramref name="section"/>.</summary>
    internal void Remove(string section, string key) =>
        KeysOf(section)?.RemoveAll(k => k.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

    /// <summary>The keys of <paramref name="section"/>, or null when there is no such section.</summary>
    private List<(string Key, string Value)>? KeysOf(string section) =>
        _sections.FirstOrDefault(s => s.Name.Equals(section, StringComparison.OrdinalIgnoreCase)).Keys;

    private string? Find(string section, string key)
    {
        var keys = KeysOf(section);
        // A missing section and a missing key both give null; names ignore case.
        int index = keys?.FindIndex(k => k.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) ?? -1;
        return index >= 0 ? keys![index].Value : null;
    }

    /// <summary>A path-like value: null when missing or blank.</summary>
    private string? Optional(string section, string key) => Find(section, key) is { } value && value.Trim().Length > 0 ? value : null;

    private void SetOptional(string section, string key, string? value)
    {
        // A blank value removes the key, so Optional reads null and no empty entry is written.
        if (string.IsNullOrWhiteSpace(value))
        {
            Remove(section, key);
        }
        else
        {
            Set(section, key, value);
        }
    }

    private static void Put(List<(string Key, string Value)> keys, string key, string value)
    {
        // An existing key keeps its first spelling and its place; only the value changes.
        int index = keys.FindIndex(k => k.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            keys[index] = (keys[index].Key, value);
        }
        else
        {
            keys.Add((key, value));
        }
    }
}
