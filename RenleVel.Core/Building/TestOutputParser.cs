/*
 * Turns the text a test run leaves behind into a TestSummary, with one public parser for each of
 * five formats: dotnet test console counts, TRX reports, JUnit XML, unittest runner output and
 * pytest output. Each parser returns null when it finds nothing it recognises; otherwise it builds
 * the summary through TestSummary.FromCounts. The console formats are read with the static regexes
 * below. The XML formats skip any document that fails to parse and add up counts across every
 * document that does.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace RenleVel.Core.Building;

/// <summary>
/// Reading a test run's output and reports into a <see cref="TestSummary"/>.
/// </summary>
public static class TestOutputParser
{
    // "Failed: 0, Passed: 2, Skipped: 1, Total: 3, Duration: 24 ms" - how dotnet test prints a single project's counts.
    private static readonly Regex DotnetSummary = new(@"Failed:\s*(?<failed>\d+),\s*Passed:\s*(?<passed>\d+),\s*Skipped:\s*(?<skipped>\d+),\s*Total:\s*(?<total>\d+)", RegexOptions.CultureInvariant);

    // "Ran 3 tests in 0.052s" and the "OK" / "FAILED (failures=1, skipped=1)" that follows the dots.
    private static readonly Regex UnittestRan = new(@"^Ran\s+(?<n>\d+)\s+tests?\s+in", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a line that is exactly OK or FAILED, with optional details; "FAILED (failures=1,
    /// skipped=1)" gives state FAILED and details "failures=1, skipped=1".
    /// </summary>
    private static readonly Regex UnittestOutcome = new(@"^(?<state>OK|FAILED)(?:\s*\((?<details>[^)]*)\))?\s*$", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// For "test_x (mod.Case) ... skipped 'no network'" this captures name "test_x (mod.Case)" and
    /// reason "no network"; the lazy name stops at the first " ... ".
    /// </summary>
    private static readonly Regex UnittestSkippedLine = new(@"^(?<name>.+?)\s+\.\.\.\s+skipped\s+['""](?<reason>.*)['""]\s*$", RegexOptions.Multiline | RegexOptions.CultureInvariant);

    // The result line at the end - "=== 1 failed, 2 passed, 1 skipped in 0.04s ===" or "=== 3 passed in 0.04s ===".
    private static readonly Regex PytestSummary = new(@"(?<n>\d+)\s+(?<what>passed|failed|skipped|errors?|xfailed|xpassed|deselected)\b", RegexOptions.CultureInvariant);
    /// <summary>
    /// For "SKIPPED [1] tests/test_a.py:12: needs db" this captures where "tests/test_a.py:12" and
    /// reason "needs db".
    /// </summary>
    private static readonly Regex PytestSkippedLine = new(@"^SKIPPED\s+\[\d+\]\s+(?<where>[^:]+:\d+):\s*(?<reason>.*)$", RegexOptions.Multiline | RegexOptions.CultureInvariant);

    public static TestSummary? ParseDotnetConsole(string output)
    {
        // Null output is read as empty, and no summary line gives null.
        var matches = DotnetSummary.Matches(output ?? "");
        if (matches.Count == 0)
            return null;

        // Every project's line is summed, so "Failed: 1, Passed: 2" and "Failed: 0, Passed: 3"
        // give failed 1 and passed 5; the Total group plays no part.
        var failed = matches.Sum(m => int.Parse(m.Groups["failed"].Value, CultureInfo.InvariantCulture));
        var passed = matches.Sum(m => int.Parse(m.Groups["passed"].Value, CultureInfo.InvariantCulture));
        var skipped = matches.Sum(m => int.Parse(m.Groups["skipped"].Value, CultureInfo.InvariantCulture));
        return TestSummary.FromCounts(passed, failed, skipped);
    }

    public static TestSummary? ParseTrx(IEnumerable<string> trxTexts)
    {
        int passed = 0, failed = 0;
        var skipped = new List<SkippedTest>();
        bool anyResults = false;
        foreach (var text in trxTexts)
        {
            XDocument doc;
            // Malformed text is passed over by the continue, and the other documents still count.
            try { doc = XDocument.Parse(text); }
            catch (XmlException) { continue; }

            // A data-driven test's rows are inner results of a parent result; only the rows count.
            foreach (var resultEl in doc.Descendants().Where(e => e.Name.LocalName == "UnitTestResult"
                         && !e.Descendants().Any(inner => inner.Name.LocalName == "UnitTestResult")))
            {
                // This is set only by a leaf result, so reports with no results at all return null
                // rather than a zero summary.
                anyResults = true;
                var outcome = (string?)resultEl.Attribute("outcome") ?? "";
                var testName = (string?)resultEl.Attribute("testName") ?? "(unnamed test)";
                // Any outcome other than these, including a missing one read as "", counts as a
                // failure.
                switch (outcome)
                {
                    case "Passed":
                        passed++;
                        break;
                    case "NotExecuted":
                    case "Inconclusive":
                        // The first Message anywhere under the result becomes the skip reason, or
                        // "" when there is none.
                        var message = resultEl.Descendants().FirstOrDefault(e => e.Name.LocalName == "Message")?.Value.Trim() ?? "";
                        skipped.Add(new SkippedTest(testName, message));
                        break;
                    default:
                        failed++;
                        break;
                }
            }
        }
        if (!anyResults)
            return null;
        return TestSummary.FromCounts(passed, failed, skipped.Count, skipped);
    }

    public static TestSummary? ParseJUnitXml(IEnumerable<string> xmlTexts)
    {
        int tests = 0, failuresOrErrors = 0, skipped = 0;
        var skippedTests = new List<SkippedTest>();
        bool anySuites = false;
        foreach (var text in xmlTexts)
        {
            XDocument doc;
            try { doc = XDocument.Parse(text); }
            catch (XmlException) { continue; }

            // Either the root is a single testsuite or its direct testsuite children are taken;
            // deeper suites are not reached.
            var suites = doc.Root?.Name.LocalName == "testsuite"
                ? [doc.Root]
                : doc.Root?.Elements().Where(e => e.Name.LocalName == "testsuite").ToList() ?? [];
            foreach (var suite in suites)
            {
                anySuites = true;
                // ToInt turns a missing or non-numeric attribute into 0.
                tests += ToInt((string?)suite.Attribute("tests"));
                failuresOrErrors += ToInt((string?)suite.Attribute("failures")) + ToInt((string?)suite.Attribute("errors"));
                skipped += ToInt((string?)suite.Attribute("skipped"));

                foreach (var testCase in suite.Elements().Where(e => e.Name.LocalName == "testcase"))
                {
                    // Only testcases with a skipped child are listed; the reason is the message
                    // attribute, else the element's trimmed text.
                    var skippedEl = testCase.Elements().FirstOrDefault(e => e.Name.LocalName == "skipped");
                    if (skippedEl is null)
                        continue;
                    var classname = (string?)testCase.Attribute("classname");
                    var name = (classname is { Length: > 0 } ? classname + "." : "") + ((string?)testCase.Attribute("name") ?? "(unnamed test)");
                    var reason = (string?)skippedEl.Attribute("message") ?? skippedEl.Value.Trim();
                    skippedTests.Add(new SkippedTest(name, reason));
                }
            }
        }
        if (!anySuites)
            return null;
        // Passed is derived: tests=10, failures=1, errors=1, skipped=2 gives 10-2-2=6, clamped at
        // 0.
        return TestSummary.FromCounts(Math.Max(0, tests - failuresOrErrors - skipped), failuresOrErrors, skipped, skippedTests);
    }

    /// <summary>unittest's runner output, whichever of its result states it ends on and with whatever detail it gives.</summary>
    public static TestSummary? ParseUnittest(string? output)
    {
        output ??= "";
        var ran = UnittestRan.Match(output);
        if (!ran.Success)
            return null;

        int total, failures = 0, skipped = 0;
        // The total comes from the first "Ran N tests" line, while the outcome below is the last
        // OK/FAILED line.
        total = int.Parse(ran.Groups["n"].Value, CultureInfo.InvariantCulture);
        var outcome = UnittestOutcome.Matches(output).Cast<Match>().LastOrDefault();
        if (outcome is not null)
        {
            foreach (var part in outcome.Groups["details"].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var kv = part.Split('=');
                // NumberStyles.None allows digits only; pieces without exactly one '=' or with a
                // non-numeric count are ignored, and unknown keys such as "expected failures" fall
                // through the switch.
                if (kv.Length != 2 || !int.TryParse(kv[1], NumberStyles.None, CultureInfo.InvariantCulture, out var count))
                    continue;
                switch (kv[0].Trim())
                {
                    case "failures":
                    case "errors":
                        failures += count;
                        break;
                    case "skipped":
                        skipped += count;
                        break;
                }
            }
            // A bare "FAILED" with no counted failures still records one, so the run never reads
            // as clean.
            if (outcome.Groups["state"].Value == "FAILED" && failures == 0)
                failures = 1;
        }
        var skippedTests = UnittestSkippedLine.Matches(output).Cast<Match>() 
            .Select(m => new SkippedTest(m.Groups["name"].Value.Trim(), m.Groups["reason"].Value.Trim())).ToList();
        // The larger of the reported skip count and the listed skip lines wins, so neither source
        // undercounts.
        skipped = Math.Max(skipped, skippedTests.Count);
        // "Ran 5", "failures=1, skipped=1" gives 5-1-1=3 passed.
        return TestSummary.FromCounts(Math.Max(0, total - failures - skipped), failures, skipped, skippedTests);
    }

    public static TestSummary? ParsePytest(string? output)
    {
        output ??= "";
        // Line endings are normalised, and the last line with a count and " in " is taken, e.g.
        // "=== 1 failed, 2 passed in 0.04s ===".
        var line = output.Replace("\r\n", "\n").Split('\n').LastOrDefault(l => PytestSummary.IsMatch(l) && l.Contains(" in ", StringComparison.Ordinal));
        if (line is null)
            return null;

        int passed = 0, failed = 0, skipped = 0;
        foreach (Match part in PytestSummary.Matches(line))
        {
            var n = int.Parse(part.Groups["n"].Value, CultureInfo.InvariantCulture);
            // "1 failed, 2 errors" gives failed 3, because error and errors are added to failures.
            switch (part.Groups["what"].Value)
            {
                case "passed": passed += n; break;
                case "failed":
                case "error":
                case "errors": failed += n; break;
                case "skipped": skipped += n; break;
                    // "xfailed"/"xpassed"/"deselected" are not counted.
            }
        }

        var skippedTests = PytestSkippedLine.Matches(output).Cast<Match>()
            .Select(m=> new SkippedTest(m.Groups["where"].Value.Trim(), m.Groups["reason"].Value.Trim())).ToList();
        // As with unittest, listed SKIPPED lines can raise the skip count but not lower it.
        skipped = Math.Max(skipped, skippedTests.Count);
        return TestSummary.FromCounts(passed, failed, skipped, skippedTests);
    }

    /// <summary>
    /// Invalid, empty or null text yields 0; NumberStyles.Integer allows surrounding whitespace and
    /// a sign.
    /// </summary>
    private static int ToInt(string? text) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
