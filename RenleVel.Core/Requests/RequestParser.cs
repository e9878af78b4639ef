using System.Text.RegularExpressions;

namespace RenleVel.Core.Requests;

/// <summary>Reads a free-text request: folder, tasks, placement, safety step, GARRINO functions and what is unclear.</summary>
/// <remarks>
/// Pure text work, no outside access. Only what the request says explicitly is taken; everything else
/// is left to the questions. A folder without quotes ends at the first space (the workflow knows this,
/// see <c>WorkflowRun.CutAtSpace</c>); a folder in quotes may contain spaces.
/// </remarks>
public static class RequestParser
{
    /// <summary>
    /// CultureInvariant keeps case-insensitive matching independent of the current culture.
    /// </summary>
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>What stands in for a folder in the text the other rules read, so a folder name is never read as words.</summary>
    private const string FolderToken = " \u0001 ";

    /// <summary>An absolute folder in quotes: a drive path, a UNC path or a POSIX path.</summary>
    private static readonly Regex QuotedFolder = new(
        @"[""“”'‘’](?<path>(?:[A-Za-z]:[\\/]|\\\\|/)[^""“”'‘’\r\n]*)[""“”'‘’]", RegexOptions.CultureInvariant);

    /// <summary>An absolute Windows folder without quotes (C:\Projects\App, C:/Projects/App, \\server\share\App).</summary>
    private static readonly Regex WindowsFolder = new(
        @"(?<![\w""“'‘/\\])(?<path>[A-Za-z]:[\\/][^\s""“”'‘’<>|]*|\\\\[^\s\\""“”'‘’<>|]+\\[^\s""“”'‘’<>|]*)", RegexOptions.CultureInvariant);

    /// <summary>An absolute POSIX folder without quotes (/home/me/app); not a slash inside a word such as read/write.</summary>
    private static readonly Regex PosixFolder = new(
        @"(?<![\w:./\\~""“'‘-])(?<path>/[^\s""“”'‘’<>|/][^\s""“”'‘’<>|]*)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches license, licence, licensed, licensing and licenses, but not licensee.
    /// </summary>
    private static readonly Regex LicenseWords = new(@"\blicen[cs](?:e|es|ed|ing)\b", Options);

    /// <summary>
    /// \w* takes the rest of the word: encryption, decrypted.
    /// </summary>
    private static readonly Regex EncryptWords = new(@"\b(?:en|de)crypt\w*", Options);

    /// <summary>
    /// "memory" counts only next to a key word, or within 40 characters after read or write in the
    /// same clause.
    /// </summary>
    private static readonly Regex MemoryWords = new(
        @"\b(?:key|dongle|hasp|token)(?:'s)?\s+memory\b" +
        @"|\bmemory\s+(?:of|on|in)\s+(?:the\s+)?(?:protection\s+)?(?:key|dongle|hasp)\b" +
        @"|\b(?:read|reads|reading|write|writes|writing)\b[^.;,\n]{0,40}\bmemory\b" +
        @"|\bread[- /]?(?:only|write)\s+memory\b", Options);

    /// <summary>
    /// One extra word is allowed: "at application start".
    /// </summary>
    private static readonly Regex StartupWords = new(
        @"\b(?:at|on|during|upon)\s+(?:the\s+)?(?:\w+\s+)?(?:start|startup|start-up|launch|boot)\b" +
        @"|\bwhen\s+(?:the\s+)?(?:\w+\s+)?(?:starts|launches|is\s+started|is\s+launched|boots|opens)\b", Options);

    /// <summary>
    /// Matches, for example, "every 5 minutes" and "every few hours".
    /// </summary>
    private static readonly Regex PeriodicWords = new(
        @"\bevery\s+(?:\d+\s*|few\s+|couple\s+of\s+)?(?:seconds?|minutes?|mins?|hours?|days?)\b" +
        @"|\bperiodic(?:al)?(?:ly)?\b|\bregularly\b|\bat\s+(?:regular\s+)?intervals?\b|\bin\s+the\s+background\b|\brepeatedly\b", Options);

    /// <summary>"before ..." naming an operation of the application; the words after it are checked against <see cref="NotAnOperation"/>.</summary>
    private static readonly Regex BeforeWords = new(
        @"\bbefore\s+(?:(?:each|every|any|the|a|an|it|its)\s+)?(?<what>[\w-]+)", Options);

    /// <summary>The words after "before" that belong to the safety step ("commit before changing"), not to a placement.</summary>
    private static readonly HashSet<string> NotAnOperation = new(StringComparer.OrdinalIgnoreCase)
    {
        "change", "changes", "changing", "modify", "modifying", "modification", "modifications", "edit", "edits", "editing",
        "touching", "applying", "integrating", "integration", "making", "you", "i", "we", "anything", "doing", "that",
        "this", "proceeding", "continuing", "starting", "start", "startup", "launch",
    };

    /// <summary>
    /// Matches "back up", "back-up", "backed up", "backups" and "make a copy".
    /// </summary>
    private static readonly Regex BackupWords = new(
        @"\bback(?:ed)?[\s-]?ups?\b|\bbackups?\b" +
        @"|\b(?:make|create|take|keep)\s+(?:a\s+|an\s+)?(?:\w+\s+)?cop(?:y|ies)\b" +
        @"|\bcopy\s+(?:all\s+)?(?:of\s+)?(?:the\s+|my\s+|our\s+)?(?:files|sources?|code|project|folder)\b", Options);

    private static readonly Regex CommitWords = new(@"\bcommit(?:s|ted|ting)?\b", Options);

    /// <summary>
    /// The quality word must come within 25 characters before the message word.
    /// </summary>
    private static readonly Regex DescriptiveWords = new(
        @"\b(?:descriptive|detailed|meaningful|explanatory|informative|explaining)\b[^.;,\n]{0,25}\b(?:message|note|description|text)\b" +
        @"|\bcommit\s+(?:message|note)\s+(?:that|which)\s+(?:describes|explains)\b", Options);

    /// <summary>Licensing API names (C and Python functions, .NET/Java/C++ members), each with its parameter list when one is written.</summary>
    private static readonly Regex FunctionNames = new(
        @"(?<name>(?>\bhasp_[a-z0-9_]+|\bC?Hasp(?:Feature|File|Time|Status)?(?:\.|::)[A-Za-z_]\w*))(?!\.[A-Za-z])(?<args>\s*\([^()\r\n]*\))?",
        RegexOptions.CultureInvariant);

    /// <summary>Module, package and library names that look like functions but are not (ApiIntegrityRules' binding modules).</summary>
    private static readonly HashSet<string> ModuleNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "hasp_api", "hasp_licensing_api_lib", "hasp_constants", "hasp_vcode", "hasp_net_windows", "hasp_net_core", "hasp_lib", "hasp_demo",
    };

    /// <summary>Asking to weaken the licensing itself: bypass, remove or fake the check or the protection (its object, at most
    /// three words after the verb; "disable the button when the license check fails" is a failure behaviour, not this).</summary>
    private static readonly Regex Circumvent = new(
        @"\b(?:bypass\w*|circumvent\w*|crack\w*|disabl\w*|remov\w*|get\s+rid\s+of|turn\s+off|switch\s+off|deactivat\w*|defeat\w*|" +
        @"hack\w*|skip\w*|patch\s+out|work\s+around|neutrali[sz]\w*|fak\w*|emulat\w*|spoof\w*|simulat\w*)\b" +
        @"(?:\s+(?!(?:when|if|after|before|unless|so|and|or|because|while|once)\b)[\w'-]+){0,3}?\s+(?:licen[cs]e\s+(?:checks?|checking|verification|validation|protection|requirement)|licensing|copy\s+protection|" +
        @"protection(?!\s+key)|dongles?|hasp|garrino|activation|(?:protection\s+)?key\s+checks?)\b" +
        @"|\b(?:keygen|key\s*generator|licen[cs]e\s+generator|cracked|warez)\b", Options);

    /// <summary>Asking to make a vendor code visible.</summary>
    private static readonly Regex RevealVendorCode = new(
        @"\b(?:show|print|display|reveal|log(?!\s+in\b)|output|dump|expose|tell|e-?mail|publish)(?:s|ed|ing)?\s+(?:me\s+|us\s+)?" +
        @"(?:the\s+|our\s+|my\s+|a\s+)?(?:\w+\s+)?vendor[\s-]?codes?\b", Options);

    /// <summary>Other products than the Sentinel GARRINO Licensing API.</summary>
    private static readonly Regex OtherProduct = new(
        @"\b(?:Sentinel\s+)?Envelope\b|\bSentinel\s+(?:RMS|EMS|Cloud|UP)\b|\b(?:RMS|EMS)\b|\bAdmin\s+API\b|\bFlex(?:LM|Net|era)\b|\bCodeMeter\b|\bWibu\b",
        Options);

    /// <summary>
    /// Anchored at the end, so only the two words right before a match can negate it. Example: "do
    /// not commit".
    /// </summary>
    private static readonly Regex Negation = new(@"\b(?:not|no|never|without|nor|don'?t|doesn'?t|won'?t|shouldn'?t)\s+(?:\w+\s+){0,2}$", Options);

    /// <summary>Where the pieces of a request end: sentence ends (not the dot of a file name), semicolons, commas and line breaks.</summary>
    private static readonly Regex ClauseBreak = new(@"[.!?]+(?=\s|$)|[;,\r\n]+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Strips joiners such as "and please " from pieces shown as unclear.
    /// </summary>
    private static readonly Regex LeadingJoiner = new(@"^(?:(?:and|also|then|but|so|please)\s+)+", Options);

    /// <summary>
    /// Apostrophes and hyphens stay inside a word, so "don't" is one word. Dots split "e.g." into e
    /// and g, which are fillers.
    /// </summary>
    private static readonly Regex Word = new(@"[\p{L}\d_'-]+", RegexOptions.CultureInvariant);

    /// <summary>Words that carry no request of their own (greetings, joiners, thanks).</summary>
    private static readonly HashSet<string> Filler = new(StringComparer.OrdinalIgnoreCase)
    {
        "and", "also", "then", "please", "pls", "thanks", "thank", "you", "hi", "hello", "hey", "ok", "okay", "cheers",
        "regards", "best", "so", "but", "too", "as", "well", "e", "g", "i", "e.g", "i.e", "etc",
    };

    private const string CircumventReason =
        "I can't help to bypass, remove, disable or fake a license check or the Sentinel GARRINO protection. " +
        "GARRINO Integration Assistant only adds the Sentinel GARRINO Licensing API to your source code: a license check, " +
        "encrypt and decrypt with the protection key, or protection key memory read and write. Nothing was changed.";

    private const string VendorCodeReason =
        "I can't show, print, log or send a vendor code. The vendor code stays in the files it is kept in and is never " +
        "written into text that people can read. Nothing was changed.";

    /// <summary>
    /// {0} receives the matched product name through string.Format. Any literal brace added here
    /// must be doubled.
    /// </summary>
    private const string OtherProductReason =
        "GARRINO Integration Assistant only integrates the Sentinel GARRINO Licensing API into your source code " +
        "(a license check, encrypt and decrypt with the protection key, protection key memory read and write); " +
        "{0} is not supported in the pilot. Nothing was changed.";

    public static ParsedRequest Parse(string text)
    {
        // A null request is read as empty.
        text ??= "";

        var folders = FindFolders(text);
        var masked = text;
        // Replacing from the last folder back keeps the earlier indexes valid.
        foreach (var (index, length, _) in folders.OrderByDescending(f => f.Index))
        {
            // The spaces around the token keep word boundaries on both sides of it.
            masked = masked[..index] + FolderToken + masked[(index + length)..];
        }

        // Functions and tasks are read from the masked text, so a folder name cannot count as a
        // function or task.
        var functions = FindFunctions(masked);
        var tasks = FindTasks(masked, functions);

        // A written parameter list holds commas, which are no ends of pieces.
        var clauses = ClauseBreak.Split(FunctionNames.Replace(masked, m => m.Groups["name"].Value)).Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
        // Clauses are cut from the masked text with parameter lists removed, so commas inside a
        // call do not split a clause.
        var placement = FindPlacement(clauses);

        // Any mention that is not negated counts, anywhere in the request.
        bool backup = Finds(BackupWords, masked);
        bool commit = Finds(CommitWords, masked);
        var step = backup && commit ? SafetyStep.Both : backup ? SafetyStep.Backup : commit ? SafetyStep.Commit : SafetyStep.None;

        var unclear = new List<string>();
        // The first distinct folder in text order becomes SourceFolder; case differences do not
        // count as another folder.
        var distinctFolders = folders.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (distinctFolders.Count > 1)
        {
            unclear.Add($"Several folders are named ({string.Join(", ", distinctFolders)}); the first one is taken.");
        }

        foreach (var clause in clauses)
        {
            // Each piece no rule recognises goes to Unclear and becomes a question.
            if (!Understood(clause))
            {
                unclear.Add(LeadingJoiner.Replace(clause, ""));
            }
        }

        return new ParsedRequest
        {
            OriginalText = text,
            SourceFolder = distinctFolders.FirstOrDefault(),
            Tasks = tasks,
            Placement = placement,
            SafetyStep = step,
            WantsDescriptiveCommitMessage = Finds(DescriptiveWords, masked),
            GarrinoFunctions = functions,
            DeclineReason = FindDeclineReason(masked),
            Unclear = unclear,
        };
    }

    /// <summary>The absolute folders in the text, in the order they appear: a quoted folder as it is inside the quotes, an
    /// unquoted one up to the first space, without the punctuation that ends a sentence. A POSIX folder counts only off Windows.</summary>
    private static List<(int Index, int Length, string Path)> FindFolders(string text)
    {
        var found = new List<(int Index, int Length, string Path)>();
        // Quoted folders are found first; unquoted matches overlapping them are skipped below.
        foreach (Match m in QuotedFolder.Matches(text))
        {
            var path = m.Groups["path"].Value.Trim();
            // A lone "/" is dropped.
            if (path.Length > 1)
            {
                found.Add((m.Index, m.Length, path));
            }
        }

        // On Windows, text such as "/home/x" is never taken as a folder.
        var patterns = OperatingSystem.IsWindows() ? new[] { WindowsFolder } : new[] { WindowsFolder, PosixFolder };
        foreach (var pattern in patterns)
        {
            foreach (Match m in pattern.Matches(text))
            {
                if (found.Any(f => m.Index < f.Index + f.Length && f.Index < m.Index + m.Length))
                {
                    continue;
                }

                // Sentence punctuation is dropped: "C:\App." becomes "C:\App".
                var path = m.Groups["path"].Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}');
                if (path.Length > 1 && !(path.Length == 2 && path[1] == ':'))
                {
                    // The path length is stored, not the match length, so trimmed punctuation
                    // stays unmasked and still ends a clause.
                    found.Add((m.Index, path.Length, path));
                }
            }
        }

        // Sorted by position so the first folder named comes first.
        return found.OrderBy(f => f.Index).ToList();
    }

    /// <summary>The Licensing API names the request mentions, each once, with a written parameter list kept.</summary>
    private static List<string> FindFunctions(string text)
    {
        var names = new List<string>();
        foreach (Match m in FunctionNames.Matches(text))
        {
            var name = m.Groups["name"].Value;
            // Binding module names such as hasp_api match the name pattern but are skipped.
            if (ModuleNames.Contains(name))
            {
                continue;
            }

            // "hasp_login (x)" is stored as "hasp_login(x)".
            var written = name + m.Groups["args"].Value.Trim();
            // A name counts once, whichever form came first. Example: "hasp_login(x)" after
            // "hasp_login" is dropped. The '(' test keeps "hasp_log" separate from "hasp_login".
            if (!names.Any(n => n.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                                && (n.Length == name.Length || n[name.Length] == '(')))
            {
                names.Add(written);
            }
        }

        return names;
    }

    private static IntegrationTask FindTasks(string text, IReadOnlyList<string> functions)
    {
        var tasks = IntegrationTask.None;
        if (Finds(LicenseWords, text)) tasks |= IntegrationTask.LicenseCheck;
        if (Finds(EncryptWords, text)) tasks |= IntegrationTask.EncryptDecrypt;
        if (Finds(MemoryWords, text)) tasks |= IntegrationTask.MemoryReadWrite;

        // Only the name before '(' is compared, in lower case.
        foreach (var function in functions.Select(f => f.Split('(')[0].ToLowerInvariant()))
        {
            if (function.Contains("crypt")) tasks |= IntegrationTask.EncryptDecrypt;
            else if (function.EndsWith("read") || function.EndsWith("write") || function.Contains("get_size")
                     || function.Contains("getfile") || function.Contains("haspfile")) tasks |= IntegrationTask.MemoryReadWrite;
        }

        // A login alone names no other work: it is the license check.
        if (tasks == IntegrationTask.None && functions.Any(f => f.Contains("login", StringComparison.OrdinalIgnoreCase)))
        {
            // Only when no other task was found.
            tasks = IntegrationTask.LicenseCheck;
        }

        return tasks;
    }

    /// <summary>The place the request names for the check, read only in pieces about the license check or about no task at
    /// all (so "encrypt before saving" is no placement). Periodic includes the start; "before ..." is more exact than "at start".</summary>
    private static PlacementHint? FindPlacement(IReadOnlyList<string> clauses)
    {
        bool startup = false, periodic = false, before = false;
        foreach (var clause in clauses)
        {
            // Clauses about encrypting or memory without license words are skipped, so "encrypt
            // before saving" sets no placement.
            if (!Finds(LicenseWords, clause) && (Finds(EncryptWords, clause) || Finds(MemoryWords, clause)))
            {
                continue;
            }

            startup |= Finds(StartupWords, clause);
            periodic |= Finds(PeriodicWords, clause);
            // In a backup or commit clause, "before" times the safety step ("commit before you
            // start"), not the check.
            if (!Finds(BackupWords, clause) && !Finds(CommitWords, clause))
            {
                before |= BeforeWords.Matches(clause).Any(m => !Negated(clause, m.Index)
                    && !(m.Groups["what"].Success && NotAnOperation.Contains(m.Groups["what"].Value)));
            }
        }

        // Periodic includes the start; "before ..." is more exact than startup.
        return periodic ? PlacementHint.Periodic
            : before ? PlacementHint.BeforeOperation
            : startup ? PlacementHint.Startup
            : null;
    }

    private static string? FindDeclineReason(string text)
    {
        // Only one reason is returned, in this order: circumvention, vendor code, other product.
        if (Finds(Circumvent, text))
        {
            return CircumventReason;
        }

        if (Finds(RevealVendorCode, text))
        {
            return VendorCodeReason;
        }

        // A negated product ("not Envelope") causes no decline.
        var product = OtherProduct.Matches(text).FirstOrDefault(m => !Negated(text, m.Index));
        return product is null ? null : string.Format(System.Globalization.CultureInfo.InvariantCulture, OtherProductReason, product.Value);
    }

    /// <summary>Whether a piece of the request was read by one of the rules above, or carries nothing to read.</summary>
    private static bool Understood(string clause)
    {
        // A piece holding a folder was already read by FindFolders.
        if (clause.Contains(FolderToken.Trim(), StringComparison.Ordinal))
        {
            return true;
        }

        // A piece with no words at all also counts, since All holds for an empty set.
        if (Word.Matches(clause).All(w => Filler.Contains(w.Value)))
        {
            return true;
        }

        return new[]
        {
            LicenseWords, EncryptWords, MemoryWords, StartupWords, PeriodicWords, BeforeWords, BackupWords, CommitWords,
            DescriptiveWords, FunctionNames, Circumvent, RevealVendorCode, OtherProduct,
        }.Any(rule => rule.IsMatch(clause));
    }

    /// <summary>A match of the rule that is not negated ("no backup", "do not commit").</summary>
    private static bool Finds(Regex rule, string text) =>
        rule.Matches(text).Any(m => !Negated(text, m.Index));

    /// <summary>Whether the words just before <paramref name="index"/>, in the same piece of the request, negate it.</summary>
    private static bool Negated(string text, int index)
    {
        // Only up to 30 characters before the match are examined.
        var start = Math.Max(0, index - 30);
        var before = text[start..index];
        // A negation in an earlier clause does not count. In "No backup. Commit", "Commit" is not
        // negated.
        var cut = before.LastIndexOfAny(['.', ',', ';', '!', '?', '\n']);
        return Negation.IsMatch(cut >= 0 ? before[(cut + 1)..] : before);
    }
}
