using System.Globalization;

namespace RenleVel.Core.Building;

/// <summary>One test that was skipped, with why.</summary>
public sealed record SkippedTest(string Name, string Reason);

/// <summary>
/// Summary of a test run: outcome, counts, skipped tests and a note.
/// </summary>
public sealed record TestSummary
{
    /// <summary>
    /// Its outcome is NotRun and its note is empty, so HasInformation is false.
    /// </summary>
    public static TestSummary None { get; } = new();

    /// <summary>
    /// The reason recorded when a test is skipped because no protection key was attached.
    /// </summary>
    public const string MissingKeyReason = "no Sentinel protection key attached";

    public TestOutcome Outcome { get; init; } = TestOutcome.NotRun;
    public int Passed { get; init; }
    public int Failed { get; init; }
    public int Skipped { get; init; }
    /// <summary>
    /// Total is always derived from the three counts, never taken from a parser's reported total.
    /// </summary>
    public int Total => Passed + Failed + Skipped;
    public IReadOnlyList<SkippedTest> SkippedTests { get; init; } = Array.Empty<SkippedTest>();

    /// <summary>Free-text note about the run.</summary>
    public string Note { get; init; } = "";

    /// <summary>
    /// True when an outcome was recorded or a note explains why not.
    /// </summary>
    public bool HasInformation => Outcome != TestOutcome.NotRun || Note.Length > 0;

    /// <summary>How many were skipped because no Sentinel key was attached.</summary>
    public int SkippedForMissingKey => SkippedTests.Count(t => IsMissingKeyReason(t.Reason));

    /// <summary>The reason is the one that says the keys weren't there.</summary>
    public static bool IsMissingKeyReason(string? reason) =>
        !string.IsNullOrWhiteSpace(reason) &&
        (reason.Contains("protection key", StringComparison.OrdinalIgnoreCase)
         || reason.Contains(MissingKeyReason, StringComparison.OrdinalIgnoreCase));

    public static TestSummary NotRun(string note) => new() { Outcome = TestOutcome.NotRun, Note = note };

    public static TestSummary FromCounts(int passed, int failed, int skipped,
        IReadOnlyList<SkippedTest>? skippedTests = null)
    {
        var skipped_list = skippedTests ?? Array.Empty<SkippedTest>();
        // Failures outrank missing-key skips. A single missing-key skip turns an otherwise passing
        // run into SkippedNoKey. Zero tests counts as Passed.
        var outcome = failed > 0 ? TestOutcome.Failed
            : skipped_list.Any(t => IsMissingKeyReason(t.Reason)) ? TestOutcome.SkippedNoKey
            : TestOutcome.Passed;
        return new TestSummary { Outcome = outcome, Passed = passed, Failed = failed, Skipped = skipped, SkippedTests = skipped_list };
    }

    /// <summary>
    /// Merges two readings of the same project. "Failed" wins, and the
    /// counts and notes from both are kept.
    /// </summary>
    public static TestSummary Add(TestSummary first, TestSummary second)
    {
        string note = string.Join("; ", new[] { first.Note, second.Note }.Where(n => n.Length > 0));
        // A NotRun side adds only its note to the result.
        if (first.Outcome == TestOutcome.NotRun) return second with { Note = note };
        if (second.Outcome == TestOutcome.NotRun) return first with { Note = note };

        TestSummary merged = FromCounts(
            first.Passed + second.Passed,
            first.Failed + second.Failed,
            first.Skipped + second.Skipped,
            first.SkippedTests.Concat(second.SkippedTests).ToList());

        // Failed is kept from an input whose outcome was Failed even with a zero Failed count,
        // because FromCounts alone would not report it.
        bool anyFailed = first.Outcome == TestOutcome.Failed || second.Outcome == TestOutcome.Failed;
        return merged with { Outcome = anyFailed ? TestOutcome.Failed : merged.Outcome, Note = note };
    }

    /// <summary>One line describing the run, with counts.</summary>
    public string Describe()
    {
        // The result may be an empty string when there is no note.
        if (Outcome == TestOutcome.NotRun || (Total == 0 && Note.Length > 0)) return Note;

        var parts = new List<string>();
        if (Outcome == TestOutcome.Failed)
        {
            // A Failed outcome with no counted failures falls back to generic text plus the note.
            parts.Add(Failed > 0 ? Count(Failed, "test", "tests") + " failed" : "the test run failed" + (Note.Length > 0 ? $" ({Note})" : ""));
            parts.Add(Passed.ToString(CultureInfo.InvariantCulture) + " passed");
        }
        else
        {
            parts.Add(Count(Passed, "test", "tests") + " passed");
        }

        // The clamp keeps the split within Skipped when the list holds more entries than the
        // count. For example, Skipped=3 with 2 missing-key entries reads "2 skipped: needs a
        // Sentinel protection key, 1 more skipped for other reasons".
        int missingKey = Math.Min(SkippedForMissingKey, Skipped);
        if (missingKey > 0)
            parts.Add(missingKey.ToString(CultureInfo.InvariantCulture) + " skipped: needs a Sentinel protection key");
        int other = Skipped - missingKey;
        if (other > 0)
            parts.Add(other.ToString(CultureInfo.InvariantCulture) + (missingKey > 0 ? " more skipped for other reasons" : " skipped"));

        return string.Join(", ", parts);
    }

    /// <summary>
    /// For example, 1 gives "1 test" and 0 gives "0 tests".
    /// </summary>
    private static string Count(int number, string singular, string plural)
        => number.ToString(CultureInfo.InvariantCulture) + " " + (number == 1 ? singular : plural);
}
