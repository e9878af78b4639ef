using System.Text.RegularExpressions;

namespace RenleVel.Core.Ai;

/// <summary>
/// Applies a gateway's Model List rules to the models returned by its /models endpoint.
///
/// Rules are written in a small DSL — one rule line, or comma-separated patterns on a line:
/// "*" matches any run of characters, "?" any single character, a leading "!" excludes, and a
/// "re:" prefix marks a regular expression. Each line is one rule; matching is case-insensitive.
///
/// With "Only the latest models" on, a family whose ids carry a version (claude-opus-4-1,
/// claude-opus-4-7, ...) keeps only the greatest one.
/// </summary>
public sealed class ModelListFilter
{
    /// <summary>
    /// The default rules: the Claude family, OpenAI's gpt-N models, Gemini 4, minus the
    /// excluded variants.
    ///
    /// The gpt rule is anchored because an unanchored "gpt*" also matches non-text models such as
    /// gpt-image-1.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultPatterns =
    [
        "claude*",
        @"re:^gpt-\d(?:\.\d)?-.+$",
        "gemini-4*",
        "!fable, pro, mini, codex, nano, carbon, fast",
    ];

    /// <summary>
    /// Matched case-insensitively in Expand, so "RE:" also marks a regular expression.
    /// </summary>
    public const string RegexPrefix = "re:";

    /// <summary>Separator between patterns when they are stored as one value.</summary>
    public const string StorageSeparator = ";;";

    /// <summary>
    /// Bounds each single match; a match that runs out of time counts as no match in Matches.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// An id is kept when no excluder matches it and either some matcher does or there are no
    /// matchers at all.
    /// </summary>
    private readonly List<Regex> _matchers = [];
    private readonly List<Regex> _excluders = [];

    /// <summary>Patterns that could not be read as a filter.</summary>
    public IReadOnlyList<string> Problems { get; private set; } = [];

    /// <summary>
    /// Only Create builds a filter, so the two lists are filled only there.
    /// </summary>
    private ModelListFilter(bool latestOnly) => LatestOnly = latestOnly;

    public bool LatestOnly { get; }

    /// <summary>True when the filter can change nothing.</summary>
    public bool IsEmpty => _matchers.Count == 0 && _excluders.Count == 0 && !LatestOnly;

    /// <summary>
    /// Builds a filter from pattern lines. Comma-separated patterns on one line belong
    /// together, so "claude-sonnet-4-5, claude-sonnet-4-6" means either model. Invalid
    /// patterns are skipped and reported through <see cref="Problems"/>, and with nothing
    /// valid left the result matches everything.
    /// </summary>
    public static ModelListFilter Create(IEnumerable<string> patterns, bool latestOnly)
    {
        var filter = new ModelListFilter(latestOnly);
        var problems = new List<string>();
        // A null pattern list gives a filter with no rules, which matches every id.
        foreach (var line in patterns ?? [])
        {
            // Each comma-separated part becomes its own regex, and any one of them matching is
            // enough.
            foreach (var (exclude, raw, isRegex) in Expand(line))
            {
                try
                {
                    string body;
                    if (isRegex)
                        body = raw;
                    else
                    {
                        // Escape everything, then give back the two widely understood metacharacters.
                        body = Regex.Escape(raw).Replace(@"\*", ".*").Replace(@"\?", ".");
                        // An excluded word must stand between dashes: "pro" must not match "product-7".
                        body = exclude
                            ? @"(?<![^-])" + body + @"(?![^-])"
                            : "^" + body + "$";
                    }

                    // Only a bare "re:" gets here, since glob parts are never empty and gain
                    // anchors. An empty regex matches every id, so as an exclusion it would remove
                    // the whole list.
                    if (body.Length == 0)
                    {
                        problems.Add($"'{(exclude ? "!" : "")}{(isRegex ? RegexPrefix : "")}{raw}': the pattern is empty.");
                        continue;
                    }

                    // Regex rules are used as written and not anchored, so "re:gpt" matches "gpt"
                    // anywhere in the id. An invalid regex throws ArgumentException, which is
                    // caught below.
                    var regex = new Regex(body, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, MatchTimeout);
                    (exclude ? filter._excluders : filter._matchers).Add(regex);
                }
                catch (ArgumentException ex)
                {
                    problems.Add($"'{(exclude ? "!" : "")}{(isRegex ? RegexPrefix : "")}{raw}': {ex.Message}");
                }
            }
        }
        filter.Problems = problems;
        return filter;
    }

    /// <summary>
    /// One line's patterns, in order: each is either an exclusion, a regex, or a prefix.
    /// "re:" turns the whole rest of the line into a single regex, because a regex can
    /// contain a comma and must not be split apart.
    /// </summary>
    internal static IEnumerable<(bool Exclude, string Value, bool IsRegex)> Expand(string line)
    {
        var s = line?.Trim() ?? "";
        // A leading "!" applies to the whole line, so "!a, b" excludes both a and b.
        var exclude = s.StartsWith('!');
        if (exclude) s = s[1..].Trim();

        // Tested after the "!" is removed, so "!re:..." is an excluding regex.
        if (s.StartsWith(RegexPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // "re:" with nothing after it yields an empty value, which Create reports as a
            // problem.
            yield return (exclude, s[RegexPrefix.Length..].Trim(), true);
            yield break;
        }

        // Parts left empty by ",," or a trailing comma are dropped, so a line of only "!" yields
        // nothing.
        foreach (var part in s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            yield return (exclude, part, false);
    }

    /// <summary>Splits a stored value into its patterns.</summary>
    public static IReadOnlyList<string> SplitStored(string stored)
        => (stored ?? "").Split(StorageSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Joins rule values for storage, trimmed and without empty entries.</summary>
    public static string JoinForStorage(IEnumerable<string> patterns)
        => string.Join(StorageSeparator, patterns.Select(p => p.Trim()).Where(p => p.Length > 0));

    /// <summary>
    /// Accepts any mix of line endings, and blank lines are dropped.
    /// </summary>
    public static IReadOnlyList<string> SplitLines(string text)
        => (text ?? "").Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public bool IsMatch(string modelId)
    {
        // Exclusion wins: an id that is both matched and excluded is dropped.
        if (Matches(_excluders, modelId)) return false;
        // With no matchers at all, every model that is not excluded matches.
        return _matchers.Count == 0 || Matches(_matchers, modelId);
    }

    private static bool Matches(List<Regex> regexes, string modelId)
    {
        foreach (var regex in regexes)
        {
            try { if (regex.IsMatch(modelId)) return true; }
            // A pattern like (a+)+$ is catastrophic backtracking on some ids; one timeout
            // must not lose the whole list, so that pattern is simply skipped for this id.
            catch (RegexMatchTimeoutException) { }
        }
        return false;
    }

    /// <summary>Filters models, preserving their list order.</summary>
    public IReadOnlyList<T> Apply<T>(IEnumerable<T> models, Func<T, string> idOf)
    {
        // Pruning runs after filtering, so an excluded newer version never hides an older allowed
        // one.
        var kept = models.Where(m => IsMatch(idOf(m))).ToList();
        return LatestOnly ? Latest.Keep(kept, idOf) : kept;
    }

    /// <summary>
    /// Pruning for "Only the latest models": among models sharing a name, keep only those
    /// with the greatest version, compared number by number. Of those, every undated one is
    /// kept; when all carry a date such as 20260202, only the newest are kept.
    /// </summary>
    public static class Latest
    {
        public static IReadOnlyList<T> Keep<T>(IReadOnlyList<T> models, Func<T, string> idOf)
        {
            var parsed = models.Select(m => (Model: m, Info: Parse(idOf(m)))).ToList();
            var keep = new HashSet<int>();
            // Index records each model's position so the result keeps the input order.
            foreach (var group in parsed.Select((p, i) => (p.Info, Index: i)).GroupBy(x => x.Info.Base, StringComparer.OrdinalIgnoreCase))
            {
                // Among the models with the greatest version, the undated ones (claude-sonnet-4-5,
                // gpt-4-turbo) are all kept; only when every one is dated do the newest survive.
                var top = group.Select(x => x.Info.Versions).Aggregate((a, b) => Compare(a, b) >= 0 ? a : b);
                // With zero padding, [4,1] and [4,1,0] both count as the greatest version.
                var ofTop = group.Where(x => Compare(x.Info.Versions, top) == 0).ToList();

                var undated = ofTop.Where(x => x.Info.Date is null).ToList();
                if (undated.Count > 0)
                {
                    keep.UnionWith(undated.Select(x => x.Index));
                    continue;
                }

                // Every date here has eight digits (yyyyMMdd), so string order is date order.
                var newest = ofTop.Max(x => x.Info.Date);
                keep.UnionWith(ofTop.Where(x => x.Info.Date == newest).Select(x => x.Index));
            }
            return parsed.Where((_, i) => keep.Contains(i)).Select(p => p.Model).ToList();
        }

        /// <summary>The family name, the version numbers and the date found in a model id.</summary>
        internal static (string Base, int[] Versions, string Date) Parse(string id)
        {
            string date = null;
            var rest = id;

            // ISO dates are recognisable and never read as versions, anywhere in the id.
            var iso = IsoDate.Match(rest);
            // Only the first ISO date is taken. Removing it leaves a double dash, and the empty
            // token that results is skipped below.
            if (iso.Success)
            {
                date = iso.Groups[1].Value + iso.Groups[2].Value + iso.Groups[3].Value;
                rest = rest.Remove(iso.Index, iso.Length);
            }

            var parts = new List<string>();
            var numbers = new List<int>();
            var wasVersion = false;

            foreach (var token in rest.Split('-'))
            {
                if (token.Length == 0) continue;
                // Only the first date counts, so a later token such as 20260202 is then read as a
                // version number.
                if (date is null && CompactDate.IsMatch(token))
                {
                    date = token;
                    continue;
                }
                // A piece too large for int fails TryNumbers, and the token is then kept as part
                // of the name.
                if (Numeric.IsMatch(token) && TryNumbers(token, out var nums))
                {
                    numbers.AddRange(nums);
                    // "4-1" and "4-2" are one version written with a dash, not models of their own.
                    if (!wasVersion) parts.Add("#");
                    wasVersion = true;
                    continue;
                }
                wasVersion = false;
                parts.Add(token);
            }

            // An id without numbers has an empty version array, which compares equal to any
            // all-zero version.
            return (string.Join("-", parts), numbers.ToArray(), date);
        }

        private static bool TryNumbers(string token, out List<int> numbers)
        {
            numbers = [];
            foreach (var piece in token.Split('.'))
            {
                if (!int.TryParse(piece, out var n)) return false;
                numbers.Add(n);
            }
            return true;
        }

        /// <summary>Shorter version lists are padded with zeros, so 4.1 and 4.1.0 are equal.</summary>
        private static int Compare(int[] a, int[] b)
        {
            // Compared number by number, so [4,10] is greater than [4,7].
            for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                var x = i < a.Length ? a[i] : 0;
                var y = i < b.Length ? b[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        /// <summary>
        /// The digit lookarounds stop a date from being cut out of a longer run of digits.
        /// </summary>
        private static readonly Regex IsoDate = new(@"(?<!\d)(20\d{2})-(\d{2})-(\d{2})(?!\d)", RegexOptions.Compiled);
        private static readonly Regex CompactDate = new(@"^20\d{6}$", RegexOptions.Compiled);
        private static readonly Regex Numeric = new(@"^\d+(\.\d+)*$", RegexOptions.Compiled);
    }
}
