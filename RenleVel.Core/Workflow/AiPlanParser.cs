using System.Text.Json;
using RenleVel.Core.Planning;

namespace RenleVel.Core.Workflow;

/// <summary>
/// Reads an assistant answer that must be a single JSON object in the plan format,
/// and validates it against the scan result of this source root: only shared files
/// may be modified, new files only with an allowed extension, and no
/// Sentinel vendor code may be written.
/// </summary>
public static class AiPlanParser
{
    /// <summary>
    /// Any 200 or more characters from the Base64 alphabet with no other character between them
    /// match, so a long hex string or a long unbroken word is caught too.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Base64Run =
        new("[A-Za-z0-9+/=]{200,}", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// File names that belong to project, build or dependency configuration. Kits normally add only
    /// source code, but changing project files must be visible as its own review item, not hide inside
    /// a help plan.
    /// </summary>
    private static readonly HashSet<string> ProjectFileExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".csproj", ".vcxproj", ".sln", ".slnx", ".props", ".targets", ".filters",
            ".user", ".gradle", ".kts", ".vbproj", ".fsproj",
        };

    /// <summary>
    /// Compared with the whole file name, ignoring case, so "Directory.Build.props" matches its
    /// lowercase entry.
    /// </summary>
    private static readonly string[] ProjectFileNames =
    {
        "pom.xml", "nuget.config", "pyproject.toml", "setup.py", "setup.cfg",
        "gradlew", "gradlew.bat", "mvnw", "mvnw.cmd",
        "directory.build.props", "directory.build.targets", "global.json",
    };

    /// <summary>
    /// Parse re-reads the text ExtractJsonObject accepted, so both must use these same options or
    /// that second parse can throw.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions =
        new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    /// <summary>
    /// The largest number of JSON object candidates the parser will look at, so a hostile
    /// answer cannot make it do a lot of work.
    /// </summary>
    public const int MaxJsonCandidates = 200;

    public static bool IsProjectFile(string relativePath)
    {
        var file = relativePath.Replace('\\', '/');
        // Keeps only the last segment: "src/App.csproj" gives "App.csproj"; a path ending in "/"
        // gives an empty name, which matches nothing.
        file = file[(file.LastIndexOf('/') + 1)..];
        var extension = Path.GetExtension(file);
        // The prefixes also cover "build.gradle.kts" and "requirements-dev.txt".
        return ProjectFileExtensions.Contains(extension)
               || ProjectFileNames.Contains(file, StringComparer.OrdinalIgnoreCase)
               || file.StartsWith("build.gradle", StringComparison.OrdinalIgnoreCase)
               || file.StartsWith("settings.gradle", StringComparison.OrdinalIgnoreCase)
               || (file.StartsWith("requirements", StringComparison.OrdinalIgnoreCase)
                   && file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));
    }

    public static AiPlanParseResult Parse(string? reply, AiPlanContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var errors = new List<string>();
        var warnings = new List<string>();
        var json = ExtractJsonObject(reply ?? "");
        if (json == null)
        {
            errors.Add("The answer does not contain one JSON object. Answer with one JSON object only.");
            return new AiPlanParseResult(null, errors, warnings);
        }

        // This text already parsed in ExtractJsonObject with the same options.
        using var document = JsonDocument.Parse(json, JsonOptions);
        var root = document.RootElement;

        var summary = ReadString(root, "summary", errors, "summary", required: true);
        var verification = ReadString(root, "verification", errors, "verification", required: false);

        var notes = new List<string>();
        // JSON null is treated as absent for every optional field.
        if (root.TryGetProperty("projectNotes", out var notesElement)
            && notesElement.ValueKind != JsonValueKind.Null)
        {
            if (notesElement.ValueKind != JsonValueKind.Array)
            {
                errors.Add("\"projectNotes\" must be a list of texts.");
            }
            else
            {
                foreach (var note in notesElement.EnumerateArray())
                {
                    if (note.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(note.GetString()))
                    {
                        notes.Add(note.GetString()!.Trim());
                    }
                    else
                    {
                        errors.Add("\"projectNotes\" must only contain texts.");
                        // One error for the list, not one per bad entry.
                        break;
                    }
                }
            }
        }

        var testingWith = "";
        var testingWithout = "";
        if (root.TryGetProperty("testing", out var testingElement)
            && testingElement.ValueKind != JsonValueKind.Null)
        {
            if (testingElement.ValueKind != JsonValueKind.Object)
            {
                errors.Add("\"testing\" must be an object with \"withKey\" and \"withoutKey\".");
            }
            else
            {
                testingWith = ReadString(testingElement, "withKey", errors, "testing.withKey",
                    required: false);
                testingWithout = ReadString(testingElement, "withoutKey", errors, "testing.withoutKey",
                    required: false);
            }
        }

        var edits = new List<FileEdit>();
        // Returns at once, together with any errors already collected for summary or notes.
        if (!root.TryGetProperty("edits", out var editsElement) || editsElement.ValueKind != JsonValueKind.Array)
        {
            errors.Add("\"edits\" must be a list of edits.");
            return new AiPlanParseResult(null, errors, warnings);
        }

        // Citations are trimmed, use '\' and compare without case, so "a/b.cs" and "A\b.cs" are
        // the same citation.
        var suppliedCitations = context.SuppliedCitations
            .Select(NormalizeCitation)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var reserved = new HashSet<string>(
            context.ReservedPaths.Select(ChangeSet.NormalizeRelativePath),
            StringComparer.OrdinalIgnoreCase);
        var modifiable = new HashSet<string>(
            context.ModifiableFiles.Select(ChangeSet.NormalizeRelativePath),
            StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Counts every entry from 1, objects or not, so index == 0 means the array is empty, not
        // that no edit was accepted.
        var index = 0;
        foreach (var element in editsElement.EnumerateArray())
        {
            index++;
            var edit = ParseEdit(element, index, context, suppliedCitations, reserved, modifiable,
                seen, errors, warnings);
            if (edit != null)
            {
                edits.Add(edit);
            }
        }

        if (index == 0)
        {
            errors.Add("\"edits\" is empty: the answer changes nothing.");
        }

        // Warnings alone never block the plan; any error discards all edits.
        if (errors.Count > 0)
        {
            return new AiPlanParseResult(null, errors, warnings);
        }

        var plan = new AiPlan(summary, edits, notes, verification, testingWith, testingWithout);
        return new AiPlanParseResult(plan, errors, warnings);
    }

    private static string ReadString(JsonElement parent, string name, List<string> errors, string label, bool required)
    {
        if (!parent.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            if (required)
            {
                errors.Add($"\"{label}\" is missing.");
            }

            // A missing optional field reads as "", never null.
            return "";
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            errors.Add($"\"{label}\" must be a text.");
            return "";
        }

        var value = element.GetString() ?? "";
        if (required && string.IsNullOrWhiteSpace(value))
        {
            errors.Add($"\"{label}\" is empty.");
        }

        return value.Trim();
    }

    private static string NormalizeCitation(string citation)
    {
        return citation.Trim().Replace('/', '\\');
    }

    private static FileEdit? ParseEdit(
        JsonElement element, int number, AiPlanContext context,
        List<string> supplied, HashSet<string> reserved, HashSet<string> modifiable,
        HashSet<string> seen, List<string> errors, List<string> warnings)
    {
        var label = $"edits[{number}]";
        if (element.ValueKind != JsonValueKind.Object)
        {
            errors.Add($"{label} must be an object.");
            return null;
        }

        // Collected per edit so every message gets the label, which includes the path once it is
        // known.
        var problems = new List<string>();
        var rawPath = ReadString(element, "path", problems, "path", required: true);
        label = rawPath.Length > 0 ? $"{label} ({rawPath})" : label;

        var actionText = ReadString(element, "action", problems, "action", required: true);
        var purpose = ReadString(element, "purpose", problems, "purpose", required: false);

        // Case-insensitive. Empty text gets only the "missing" error from ReadString, not this
        // second one.
        EditAction? action = actionText.ToLowerInvariant() switch
        {
            "modify" => EditAction.Modify,
            "create" => EditAction.Create,
            _ => null,
        };
        if (action == null && actionText.Length > 0)
        {
            problems.Add("\"action\" must be \"modify\" or \"create\".");
        }

        var normalized = "";
        if (rawPath.Length > 0)
        {
            // The folder, ownership and extension rules run only on a path this accepts; root is
            // the full path used for the existence check.
            var root = PathSafety.ResolveRelative(context.SourceRoot, rawPath, out var reason);
            if (root == null)
            {
                problems.Add($"the path is not acceptable: {reason}.");
            }
            else
            {
                normalized = ChangeSet.NormalizeRelativePath(rawPath);
                // A "garrino" segment at any depth, in any case, rejects the path.
                if (normalized.Split('\\').Any(s => s.Equals("garrino", StringComparison.OrdinalIgnoreCase)))
                {
                    problems.Add("the path is inside an garrino folder, which belongs to the integration kit and must not be edited.");
                }
                else if (reserved.Contains(normalized))
                {
                    problems.Add("this file is owned by the integration kit and must not be edited.");
                }
                else if (IsProjectFile(normalized))
                {
                    problems.Add("project and build files are changed by the integration kit only and must not be edited.");
                }
                else if (action == EditAction.Modify && !modifiable.Contains(normalized))
                {
                    problems.Add("this file was not shared with you, so it can't be modified. Modify only the listed files.");
                }
                else if (action == EditAction.Create)
                {
                    var extension = Path.GetExtension(normalized);
                    if (!context.NewFileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                    {
                        problems.Add(
                            $"a new file may only have one of these extensions: {string.Join(", ", context.NewFileExtensions)}.");
                    }
                    else if (File.Exists(root) || Directory.Exists(root))
                    {
                        problems.Add("this file already exists; use \"modify\" to change it.");
                    }
                }

                // Only edits whose path passed every check are recorded, so a rejected edit does
                // not make a later edit of the same file a duplicate.
                if (problems.Count == 0 && !seen.Add(normalized))
                {
                    problems.Add("there is more than one edit for this file; combine them into one edit.");
                }
            }
        }

        var blocks = new List<SearchReplace>();
        string? newContent = null;
        // With an unknown action neither blocks nor content is read.
        if (action == EditAction.Modify)
        {
            if (!element.TryGetProperty("blocks", out var blocksElement)
                || blocksElement.ValueKind != JsonValueKind.Array
                || blocksElement.GetArrayLength() == 0)
            {
                problems.Add("a \"modify\" edit needs a non-empty list of \"blocks\" with \"search\" and \"replace\".");
            }
            else
            {
                var blockNumber = 0;
                foreach (var block in blocksElement.EnumerateArray())
                {
                    blockNumber++;
                    if (block.ValueKind != JsonValueKind.Object
                        || !block.TryGetProperty("search", out var searchElement)
                        || searchElement.ValueKind != JsonValueKind.String
                        || !block.TryGetProperty("replace", out var replaceElement)
                        || replaceElement.ValueKind != JsonValueKind.String)
                    {
                        problems.Add($"block {blockNumber} needs a \"search\" text and a \"replace\" text.");
                        // The remaining blocks are still checked, so each bad block gets its own
                        // message.
                        continue;
                    }

                    var search = searchElement.GetString() ?? "";
                    var replace = replaceElement.GetString() ?? "";
                    if (search.Length == 0)
                    {
                        problems.Add($"block {blockNumber} has an empty \"search\" text.");
                    }
                    else if (Base64Run.IsMatch(replace))
                    {
                        problems.Add($"block {blockNumber} contains a long run of Base64 characters (200 or more), which could be a vendor code. Never write a vendor code; use the symbol from the integration notes.");
                    }
                    else
                    {
                        blocks.Add(new SearchReplace(search, replace));
                    }
                }
            }

            // The schema is strict: a modification must say what to change, not what the file looks like.
            if (element.TryGetProperty("content", out var contentInModify)
                && contentInModify.ValueKind == JsonValueKind.String
                && !string.IsNullOrEmpty(contentInModify.GetString()))
            {
                problems.Add("a \"modify\" edit must use \"blocks\", not \"content\".");
            }
        }
        else if (action == EditAction.Create)
        {
            if (!element.TryGetProperty("content", out var contentElement)
                || contentElement.ValueKind != JsonValueKind.String
                || string.IsNullOrEmpty(contentElement.GetString()))
            {
                problems.Add("a \"create\" edit needs the complete text of the file in \"content\".");
            }
            else
            {
                newContent = contentElement.GetString();
                if (Base64Run.IsMatch(newContent!))
                {
                    problems.Add("the content contains a long run of Base64 characters (200 or more), which could be a vendor code. Never write a vendor code; use the symbol from the integration notes.");
                }
            }

            if (element.TryGetProperty("blocks", out var blocksInCreate)
                && blocksInCreate.ValueKind == JsonValueKind.Array
                && blocksInCreate.GetArrayLength() > 0)
            {
                problems.Add("a \"create\" edit must use \"content\", not \"blocks\".");
            }
        }

        // Scan what would be written for API use that the samples do not offer.
        var testChange = false;
        if (action == EditAction.Create && newContent != null)
        {
            problems.AddRange(ApiIntegrityRules.Check(normalized, newContent, isFullContent: true));
        }
        else if (action == EditAction.Modify)
        {
            // A replacement may not invent an API either, and changing existing test code is
            // a trap in Sentinel GARRINO: an existing test that reads a welcome keeps passing
            // trivially with a dummy key, so a "fix" that deletes a test makes the failure
            // disappear. The rule is reported back to whoever made the change.
            var isTest = ApiIntegrityRules.IsTestPath(normalized);
            foreach (var block in blocks)
            {
                // Only text a block adds is checked, so API use already in the file is not
                // reported again.
                problems.AddRange(ApiIntegrityRules.Check(normalized,
                    ApiIntegrityRules.AddedText(block.Search, block.Replace), isFullContent: false));
                // Accumulates over blocks: one block that changes existing lines of a test file
                // flags the whole edit.
                testChange |= isTest && ApiIntegrityRules.ChangesExistingLines(block.Search, block.Replace);
            }
        }

        // Given only for an edit that is otherwise accepted.
        if (testChange && problems.Count == 0)
        {
            warnings.Add(
                $"{label}: this edit changes or removes existing lines of a test file. Existing tests may only be changed to skip a test that needs a protection key (with the reason \"no Sentinel protection key attached\"); please check the diff.");
        }

        var citations = new List<string>();
        if (element.TryGetProperty("citations", out var citationsElement)
            && citationsElement.ValueKind != JsonValueKind.Null)
        {
            if (citationsElement.ValueKind != JsonValueKind.Array)
            {
                problems.Add("\"citations\" must be a list of texts.");
            }
            else
            {
                foreach (var citation in citationsElement.EnumerateArray())
                {
                    // A non-string entry becomes "" and is normally dropped with a warning.
                    var text = citation.ValueKind == JsonValueKind.String
                        ? citation.GetString() ?? ""
                        : "";
                    var match = supplied.FirstOrDefault(s =>
                        s.Equals(NormalizeCitation(text), StringComparison.OrdinalIgnoreCase));
                    if (match == null)
                    {
                        warnings.Add($"{label}: the citation \"{text}\" is not one of the supplied Sentinel GARRINO samples or documents and was dropped.");
                    }
                    else if (!citations.Contains(match, StringComparer.OrdinalIgnoreCase))
                    {
                        // Duplicates are removed, keeping the spelling from the supplied list.
                        citations.Add(match);
                    }
                }
            }
        }

        // A bad citations value rejects the edit, although unknown citations only warn.
        if (problems.Count > 0)
        {
            errors.AddRange(problems.Select(p => $"{label}: {p}"));
            return null;
        }

        // The fallback is added only to accepted edits that kept no citation.
        if (citations.Count == 0 && !string.IsNullOrWhiteSpace(context.FallbackCitation))
        {
            citations.Add(context.FallbackCitation);
            warnings.Add($"{label}: no valid citation was given; the main Sentinel GARRINO sample ({context.FallbackCitation}) was added.");
        }

        return new FileEdit
        {
            RelativePath = normalized.Replace('\\', '/'),
            Action = action!.Value,
            Blocks = blocks,
            NewContent = newContent,
            Origin = EditOrigin.Ai,
            Purpose = purpose,
            Citations = citations,
        };
    }

    /// <summary>
    /// Finds the plan object in <paramref name="text"/>. The first object that parses and carries
    /// "edits" is returned; failing that, the first object that parses at all. Every openable brace
    /// is looked at - an unclosed or stray "{" never stops a later object that is fine.
    /// </summary>
    public static string? ExtractJsonObject(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        string? first = null;
        var candidates = 0;
        var scanFrom = 0;
        // The cap counts every opening brace tried, including unclosed ones and ones that fail to
        // parse.
        while (candidates < MaxJsonCandidates)
        {
            var open = text.IndexOf('{', scanFrom);
            if (open < 0)
            {
                break;
            }

            candidates++;
            var close = FindObjectEnd(text, open);
            if (close < 0)
            {
                // Advancing by one lets braces inside an unclosed object still be tried.
                scanFrom = open + 1;
                continue;
            }

            var candidate = text[open..(close + 1)];
            try
            {
                using var document = JsonDocument.Parse(candidate, JsonOptions);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (document.RootElement.TryGetProperty("edits", out _))
                    {
                        return candidate;
                    }

                    // Scanning resumes inside this object, so a nested object carrying "edits"
                    // wins: in {"a":{"edits":[]}} the inner object is returned.
                    first ??= candidate;
                    scanFrom = open + 1;
                    continue;
                }
            }
            catch (JsonException)
            {
            }

            // Text that does not parse, or parses as something other than an object, is skipped.
            scanFrom = open + 1;
        }

        return first;
    }

    /// <summary>
    /// Finds the "}" that closes the object starting at <paramref name="start"/>, skipping braces
    /// that are inside a quoted string. -1 if no balanced close is found.
    /// </summary>
    private static int FindObjectEnd(string text, int start)
    {
        var depth = 0;
        var inString = false;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                if (c == '\\')
                {
                    // Skips the escaped character, so \" does not end the string.
                    i++;
                }
                else if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            switch (c)
            {
                // Braces inside quoted strings are not counted.
                case '"':
                    inString = true;
                    break;
                case '{':
                    depth++;
                    break;
                case '}':
                    depth--;
                    if (depth == 0)
                    {
                        // start is a '{', so depth first becomes 1 and reaches 0 only at its
                        // matching close.
                        return i;
                    }

                    break;
            }
        }

        return -1;
    }
}
