using System.Text.RegularExpressions;
using RenleVel.Core.Workflow;

namespace RenleVel.Service;

/// <summary>
/// Turns a prepared question into the form the answer tool shows to the user: a single choice, a checklist, free
/// text or a yes/no, with a short header and short option labels.
/// </summary>
internal static class QuestionForm
{
    /// <summary>The selectable single choice.</summary>
    public const string Choice = "choice";
    /// <summary>A checklist.</summary>
    public const string List = "list";
    /// <summary>Free-text answer.</summary>
    public const string Text = "text";
    /// <summary>An explicit yes/no.</summary>
    public const string Confirm = "confirm";

    /// <summary>The maximum header length, in characters.</summary>
    public const int MaxHeaderChars = 12;
    /// <summary>The maximum number of whole words a label may keep -- five.</summary>
    public const int MaxLabelWords = 5;
    /// <summary>The maximum label length, in characters.</summary>
    public const int MaxLabelChars = 40;

    /// <summary>The largest number of enabled options shown as a single choice; more become a checklist.</summary>
    private const int MaxChoiceOptions = 4;

    private static readonly IReadOnlyDictionary<string, string> Headers =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["SourceFolder"] = "Folder",
            ["SourceFolderConflict"] = "Folder",
            ["SafetyConflict"] = "Safety",
            ["FeatureId"] = "Feature",
            ["Placement"] = "Placement",
            ["FailureBehaviour"] = "On failure",
            ["LogoutTiming"] = "Logout",
            ["SessionReuse"] = "Session",
            ["VendorCode"] = "Vendor code",
            ["LibrarySuffix"] = "Library",
            ["EncryptData"] = "Encrypt",
            ["UnencryptedData"] = "Plain data",
            ["MemoryFile"] = "Memory file",
            ["MemoryOffset"] = "Offset",
            ["MemoryLength"] = "Length",
            ["MemoryData"] = "Memory data",
            ["Ambiguity"] = "Clarify",
            ["SafetyStep"] = "Safety",
            ["NotARepository"] = "Not git",
            ["GitCommit"] = "Git commit",
            ["DirtyRepository"] = "Dirty repo",
            ["CommitMessage"] = "Commit msg",
            ["BackupFolder"] = "Backup dir",
        };

    /// <summary>The short header shown on the question's chip. A known question keeps the label its section uses; any
    /// other takes as many of its whole words as fit in twelve characters instead of being cut mid-word
    /// ("Debug Questio").</summary>
    public static string HeaderOf(string topic)
    {
        if (string.IsNullOrWhiteSpace(topic))
        {
            return "Question";
        }
        // Lookup is ordinal, so a topic that differs only in case falls through to the word split.
        if (Headers.TryGetValue(topic, out var known))
        {
            return known;
        }
        // Splitting at a lower-case letter or digit followed by a capital turns "DebugQuestion"
        // into "Debug Question", which keeps "Debug" (14 characters would not fit). A run of
        // capitals such as "HTTPServer" stays one word.
        var words = Regex.Replace(topic.Trim(), "(?<=[a-z0-9])(?=[A-Z])", " ").Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries);
        var chosen = "";
        foreach (var word in words)
        {
            var candidate = chosen.Length == 0 ? word : chosen + " " + word;
            if (candidate.Length > MaxHeaderChars)
            {
                break;
            }
            chosen = candidate;
        }
        if (chosen.Length == 0 && words.Length > 0)
        {
            // A first word longer than twelve characters is the only case cut mid-word, so the
            // header is never empty.
            chosen = words[0][..Math.Min(words[0].Length, MaxHeaderChars)];
        }
        return chosen.Length > 0 ? chosen : "Question";
    }

    /// <summary>Which form a prepared question becomes for its number of enabled options.</summary>
    public static string FormOf(Question question)
    {
        if (question.Options.Count == 0)
        {
            return Text;
        }
        var enabled = question.Options.Count(static o => o.Enabled);
        if (enabled == 0)
        {
            // With every option disabled, a question that accepts free text becomes text, and any
            // other stays a checklist.
            return question.AllowFreeText ? Text : List;
        }
        // One enabled option is a yes/no, two to four a single choice, five or more a checklist.
        return enabled switch
        {
            1 => Confirm,
            <= MaxChoiceOptions => Choice,
            _ => List,
        };
    }

    /// <summary>Short, readable labels for options that are mostly file paths. A full Windows path runs into dozens of
    /// characters, and the end of a path is what tells rows apart, so a path is shown as its last segment. Distinctness
    /// is decided AFTER shortening -- paths in two different folders whose last segments coincide keep two segments,
    /// and labels that still coincide are numbered. Every returned label respects the whole-word truncation rule.</summary>
    public static IReadOnlyList<string> ShortLabels(IReadOnlyList<(string Label, string? Detail)> options)
    {
        var labels = new List<string>(options.Count);
        foreach (var (label, detail) in options)
        {
            // The detail, when present, is preferred over the label, since it usually holds the
            // full path.
            var source = string.IsNullOrWhiteSpace(detail) ? label : detail.Trim();
            labels.Add(Limit(LooksLikePath(source) ? LastSegments(source, 1) : source));
        }
        // When two paths' last segments coincide (two different folders holding the same file name), a single segment
        // leaves two identical rows -- unselectable. Only those rows then keep two segments.
        var colliding = labels.GroupBy(static s => s, StringComparer.OrdinalIgnoreCase).Where(static g => g.Count() > 1)
            .Select(static g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (colliding.Count > 0)
        {
            for (var i = 0; i < labels.Count; i++)
            {
                // Only colliding rows whose detail is a path gain a segment. Other duplicates are
                // left for the numbering below.
                var detail = options[i].Detail?.Trim() ?? "";
                if (colliding.Contains(labels[i]) && LooksLikePath(detail))
                {
                    labels[i] = Limit(LastSegments(detail, 2));
                }
            }
        }
        // Last resort: when two options are exactly identical (the same folder listed twice), even two segments
        // coincide -- number the later occurrences rather than present two unselectable identical rows.
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < labels.Count; i++)
        {
            // Counting is case-insensitive, like the collision check. The first occurrence keeps
            // its plain label and the second becomes "... (2)".
            var count = seen.GetValueOrDefault(labels[i]) + 1;
            seen[labels[i]] = count;
            if (count > 1)
            {
                labels[i] = WithNumber(labels[i], count);
            }
        }
        return labels;
    }

    /// <summary>
    /// A backslash anywhere marks a path, but a forward slash counts only at the start.
    /// </summary>
    internal static bool LooksLikePath(string text) =>
        Regex.IsMatch(text, @"^[A-Za-z]:[\\/]") || text.StartsWith(@"\\", StringComparison.Ordinal)
        || text.Contains('\\') || text.StartsWith("/", StringComparison.Ordinal)
        || text.StartsWith("./", StringComparison.Ordinal) || text.StartsWith("../", StringComparison.Ordinal)
        || text.StartsWith("~/", StringComparison.Ordinal);

    private static string LastSegments(string path, int count)
    {
        var parts = path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        // A path with no segments, such as "/", is returned as is. Segments are rejoined with '/'
        // whatever the original separator.
        return parts.Length == 0 ? path : string.Join('/', parts.Skip(Math.Max(0, parts.Length - count)));
    }

    /// <summary>At most five whole words and at most forty characters, marked with "..." when something was
    /// cut.</summary>
    internal static string Limit(string text)
    {
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var wordsCut = words.Length > MaxLabelWords;
        var cut = string.Join(' ', words.Take(MaxLabelWords));
        // Runs of whitespace collapse to single spaces even when nothing is cut.
        if (!wordsCut && cut.Length <= MaxLabelChars)
        {
            return cut;
        }
        const string Ellipsis = "...";
        // 37 characters remain before the ellipsis.
        var room = MaxLabelChars - Ellipsis.Length;
        if (cut.Length > room)
        {
            cut = cut[..room];
            var lastSpace = cut.LastIndexOf(' ');
            // Backing off to a word boundary happens only when at least twelve characters remain.
            // Otherwise the mid-word cut stands.
            if (lastSpace >= MaxHeaderChars)
            {
                cut = cut[..lastSpace];
            }
        }
        // Trailing punctuation is dropped so a cut never ends in "....".
        return cut.TrimEnd(' ', '.', ',', ';', ':') + Ellipsis;
    }

    /// <summary>Appends a number, shortening the words first so the label never breaks the characters cap -- the
    /// number is what makes two identical options distinct, and it must survive whole.</summary>
    private static string WithNumber(string label, int number)
    {
        // Four words are kept because the number takes the fifth word slot. With " (2)" the words
        // get at most 36 characters.
        var words = label.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(MaxLabelWords - 1);
        var cut = string.Join(' ', words);
        var suffix = $" ({number})";
        if (cut.Length > MaxLabelChars - suffix.Length)
        {
            cut = cut[..(MaxLabelChars - suffix.Length)].TrimEnd();
        }
        return cut + suffix;
    }
}
