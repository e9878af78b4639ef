using System.Globalization;
using System.Linq;
using System.Text;

namespace RenleVel.Core.Planning;

/// <summary>
/// Builds the preview shown before anything is written: for each edit,
/// the file as it is and the text added or changed as a diff, with its size and checksums.
/// Nothing is written and every file keeps its own line endings.
///
/// Blocks are searched with the same matching as <see cref="ChangeApplier"/> (exact first,
/// trailing-whitespace-tolerant as the fallback) so a preview that builds is one the
/// application accepts. A copy edit previews as its source, size and checksum.
/// </summary>
public static class ChangePreview
{
    /// <summary>
    /// The longest first line Describe shows. An 80-character line shows its first 60 characters
    /// followed by "...".
    /// </summary>
    private const int FirstLineLength = 60;

    public static PreviewResult Build(ChangeSet set, string sourceRoot, string? garrinoRoot = null)
    {
        ArgumentNullException.ThrowIfNull(set);

        var errors = new List<string>();
        var files = new List<FilePreview>();

        // The same rules as the applier: a set that would be refused is not previewed either
        // (returning only its problems).
        var pathErrors = ChangeSetValidator.ValidateDetailed(set, sourceRoot, edits: null, garrinoRoot: garrinoRoot);
        errors.AddRange(pathErrors.Select(p => p.ToString()));
        // These are the paths the validator flagged. Their edits get no preview, so each problem
        // is reported once.
        var pathSuspect = new HashSet<string>(
            pathErrors.Select(p => p.Path), StringComparer.OrdinalIgnoreCase);

        foreach (var edit in set.Edits)
        {
            // A blank path is looked up under the label the validator gives it.
            if (pathSuspect.Contains(string.IsNullOrWhiteSpace(edit.RelativePath)
                ? "(empty path)"
                : edit.RelativePath))
            {
                continue; // the validator reported the problem above
            }

            var relative = ChangeSet.NormalizeRelativePath(edit.RelativePath);
            // Resolved the same way as in ChangeApplier, so the file read here is the file written
            // there.
            var full = Path.GetFullPath(Path.Combine(sourceRoot, relative.Replace('\\', Path.DirectorySeparatorChar)));
            try
            {
                var preview = edit.Action switch
                {
                    EditAction.Modify => PreviewModify(edit, relative, full, errors),
                    EditAction.Create => PreviewCreate(edit, relative, full),
                    _ => PreviewCopy(edit, relative, full, garrinoRoot!),
                };
                // Null when a modify could not be previewed; its reason is already in errors.
                if (preview is not null)
                {
                    files.Add(preview);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The apply step will meet the same problem; the editor must see it now, without
                // the whole preview collapsing with it.
                errors.Add($"{relative}: the file could not be read ({ex.Message.Trim()})");
            }
        }

        return new PreviewResult(files, errors);
    }

    /// <summary>The preview of a modify edit: the file as it is, and as the applied result,
    /// block by block (a block that doesn't apply is reported and its edit has no preview).</summary>
    private static FilePreview? PreviewModify(FileEdit edit, string path, string full, List<string> errors)
    {
        var bytes = File.ReadAllBytes(full);
        var decoded = DecodedText.TryDecode(bytes);
        if (decoded is null)
        {
            errors.Add($"{path}: the file is not UTF-8 or UTF-16 text, so it is not edited");
            return null;
        }
        var original = decoded.Text;
        // Chosen from the file as it is. Search and replacement text are converted to this line
        // ending before matching.
        var newline = DominantNewline(original);

        // Apply the blocks in order, each replaced where it is found.
        var result = original;
        // Each block searches the text left by the blocks before it. The first block that fails
        // ends this file's preview, and later blocks are not tried.
        for (var i = 0; i < edit.Blocks.Count; i++)
        {
            var block = edit.Blocks[i];
            if (!ApplyBlock(ref result, block, newline, i + 1, edit.ContainsSecret, out var problem))
            {
                errors.Add($"{path}: {problem}");
                return null;
            }
        }
        result = KeepFinalNewline(original, result, newline);

        // What would be written: re-encoded with the file's own BOM and code page, so the
        // size and checksum shown in the preview are the ones the written file will have.
        var newBytes = decoded.Encode(result);

        // OldSha256 is the file on disk, which the applier compares before writing; Sha256 is the
        // re-encoded result.
        return new FilePreview
        {
            RelativePath = path,
            Action = EditAction.Modify,
            Origin = edit.Origin,
            Purpose = edit.Purpose,
            Citations = edit.Citations,
            OldText = original,
            NewText = result,
            Diff = edit.ContainsSecret
                ? FilePreview.SecretDiffPlaceholder
                : UnifiedDiff.Create(original, result, "a/" + ForwardSlashes(path), "b/" + ForwardSlashes(path)),
            ContainsSecret = edit.ContainsSecret,
            SizeBytes = newBytes.Length,
            Sha256 = PathSafety.Sha256Hex(newBytes),
            OldSha256 = PathSafety.Sha256Hex(bytes),
        };
    }

    /// <summary>The bytes a file created with <paramref name="content"/> would hold: UTF-8
    /// without a byte-order mark, in the file's own line endings — exactly what the applier
    /// writes, so the hash of a file that is created or replaced is the one shown here.</summary>
    internal static byte[] BytesOfNewContent(string content) =>
        new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(NormalizeNewContent(content));

    /// <summary>The preview of a full-content (create) edit: every line reads as added.
    /// When the file already exists it is a replacement, and the preview shows it as such:
    /// both whole file hashes, and the difference against the file as it is.</summary>
    private static FilePreview PreviewCreate(FileEdit edit, string path, string full)
    {
        var content = NormalizeNewContent(edit.NewContent);
        // These are the same bytes that BytesOfNewContent produces.
        var newBytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content);
        var newHash = PathSafety.Sha256Hex(newBytes);

        if (!edit.ReplacesExisting)
        {
            return new FilePreview
            {
                RelativePath = path,
                Action = EditAction.Create,
                Origin = edit.Origin,
                Purpose = edit.Purpose,
                Citations = edit.Citations,
                NewText = content,
                Diff = edit.ContainsSecret
                    ? FilePreview.SecretDiffPlaceholder
                    : UnifiedDiff.Create(string.Empty, content, "/dev/null", "b/" + ForwardSlashes(path)),
                ContainsSecret = edit.ContainsSecret,
                SizeBytes = newBytes.Length,
                Sha256 = newHash,
            };
        }

        // Replacing an existing file: its checksum, its text where it reads as text, and the
        // diff against what it is — the editor sees exactly what will be overwritten.
        var existing = File.ReadAllBytes(full);
        var oldHash = PathSafety.Sha256Hex(existing);
        // For a secret edit the old text is not decoded, so neither side appears in the diff.
        var oldDecoded = edit.ContainsSecret ? null : DecodedText.TryDecode(existing);
        var oldText = oldDecoded?.Text;

        var diff = edit.ContainsSecret
            ? $"Replace {path}: {FilePreview.SecretDiffPlaceholder}"
            : $"Replace {path}: old SHA-256 {oldHash}, new SHA-256 {newHash}";
        // An existing file that does not decode as text is shown by its checksums only.
        if (oldText is not null)
        {
            diff += "\n" + UnifiedDiff.Create(
                oldText, content, "a/" + ForwardSlashes(path), "b/" + ForwardSlashes(path));
        }

        return new FilePreview
        {
            RelativePath = path,
            Action = EditAction.Create,
            Origin = edit.Origin,
            Purpose = edit.Purpose,
            Citations = edit.Citations,
            OldText = oldText,
            NewText = content,
            Diff = diff,
            ContainsSecret = edit.ContainsSecret,
            ReplacesExisting = true,
            SizeBytes = newBytes.Length,
            Sha256 = newHash,
            OldSha256 = oldHash,
        };
    }

    /// <summary>The preview of a copy edit: the source file and what it becomes, binary files
    /// included (as a size and checksum, since the content is not shown as text).</summary>
    private static FilePreview PreviewCopy(FileEdit edit, string path, string full, string garrinoRoot)
    {
        // The source was validated at planning time, when the local source group exists;
        // it is read from where it was validated.
        var source = Path.GetFullPath(edit.CopySourcePath!);
        var bytes = File.ReadAllBytes(source);
        var hash = PathSafety.Sha256Hex(bytes);

        // Shown in the description relative to garrinoRoot.
        var relative = Path.GetRelativePath(garrinoRoot, source);

        // A source without NUL bytes that reads as strict UTF-8 is text; anything else is
        // previewed as binary.
        string? sourceText = null;
        // A single NUL byte makes the file binary, even if it would decode as UTF-8.
        if (Array.IndexOf(bytes, (byte)0) < 0)
        {
            try
            {
                sourceText = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                    throwOnInvalidBytes: true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                sourceText = null;
            }
        }

        // Shows the first 12 of the checksum's 64 hex characters.
        var diff = $"Copy {relative} → {path} ({FormatSize(bytes.Length)}, SHA-256 {hash[..12]})";
        string? oldHash = null;
        if (edit.ReplacesExisting)
        {
            // A missing destination throws here, and Build reports it as a file that could not be
            // read.
            var existing = File.ReadAllBytes(full);
            oldHash = PathSafety.Sha256Hex(existing);
            diff = $"Replace {path} with {relative} ({FormatSize(bytes.Length)}): " +
                   $"old SHA-256 {oldHash}, new SHA-256 {hash}";
            // A diff is added only when both sides are text and the edit is not secret.
            var oldText = edit.ContainsSecret || sourceText is null
                ? null
                : DecodedText.TryDecode(existing)?.Text;
            if (oldText is not null)
            {
                diff += "\n" + UnifiedDiff.Create(
                    oldText, sourceText, "a/" + ForwardSlashes(path), "b/" + ForwardSlashes(path));
            }
        }
        else if (File.Exists(full))
        {
            diff += "; already present and identical, nothing to copy";
        }

        return new FilePreview
        {
            RelativePath = path,
            Action = EditAction.CopyFile,
            Origin = edit.Origin,
            Purpose = edit.Purpose,
            Citations = edit.Citations,
            NewText = edit.ContainsSecret ? null : sourceText,
            Diff = edit.ContainsSecret ? FilePreview.SecretDiffPlaceholder : diff,
            IsBinary = sourceText is null,
            ContainsSecret = edit.ContainsSecret,
            ReplacesExisting = edit.ReplacesExisting,
            SizeBytes = bytes.Length,
            Sha256 = hash,
            OldSha256 = oldHash,
        };
    }

    /// <summary>The line ending used by most lines of the text: <c>\r\n</c> unless bare
    /// <c>\n</c> endings outnumber it. Files with none (a single line) default to <c>\r\n</c>.</summary>
    internal static string DominantNewline(string text)
    {
        // Example: two CRLF and three bare LF give "\n"; a tie, or no line ending at all, gives
        // "\r\n". A lone \r is not counted.
        var ws = 0;
        var bare = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '\n')
            {
                continue;
            }

            if (i > 0 && text[i - 1] == '\r')
            {
                ws++;
            }
            else
            {
                bare++;
            }
        }
        return bare > ws ? "\n" : "\r\n";
    }

    /// <summary>Converts any line ending to the one the file uses, so search text given with
    /// a different one still matches.</summary>
    internal static string ToNewline(string text, string newline)
    {
        // \r\n is collapsed before a lone \r is handled; otherwise each \r\n would become two line
        // endings. Example: "a\r\nb\rc" with "\n" becomes "a\nb\nc".
        var unified = text.Replace("\r\n", "\n").Replace('\r', '\n');
        return newline == "\n" ? unified : unified.Replace("\n", newline);
    }

    /// <summary>Full content given by the planner, with its own line endings. Content that
    /// mixes CRLF with bare LF, or carries bare CR, is written with CRLF throughout.</summary>
    internal static string NormalizeNewContent(string content)
    {
        var crlf = 0;
        var bare = 0;
        var cr = 0;
        for (var i = 0; i < content.Length; i++)
        {
            if (content[i] == '\n')
            {
                if (i > 0 && content[i - 1] == '\r')
                {
                    crlf++;
                }
                else
                {
                    bare++;
                }
            }
            else if (content[i] == '\r' && (i + 1 >= content.Length || content[i + 1] != '\n'))
            {
                cr++;
            }
        }

        // Example: "a\r\nb\n" (one of each) becomes "a\r\nb\r\n", while "a\nb\n" and "a\r\nb\r\n"
        // are kept as given. A \r at the very end counts as a bare CR.
        return cr != 0 || (crlf > 0 && bare > 0) ? ToNewline(content, "\r\n") : content;
    }

    /// <summary>After a search and replace: the result takes the original's final line ending
    /// (a block that runs to the end of the file may carry its own, or none at all).</summary>
    private static string KeepFinalNewline(string original, string result, string newline)
    {
        if (original.Length == 0)
        {
            return result; // a created file takes the block's line endings, as given
        }

        // Only the last character decides. For example, an original ending in "\n" with the result
        // "x" gives "x" followed by the newline.
        var hadNewline = original.EndsWith('\n');
        var hasNewline = result.EndsWith('\n');
        if (hadNewline && !hasNewline)
        {
            return result + newline;
        }
        if (!hadNewline && hasNewline)
        {
            // A trailing \r\n is removed as a pair, so no stray \r remains.
            return result.EndsWith("\r\n", StringComparison.Ordinal)
                ? result[..^2]
                : result[..^1];
        }
        return result;
    }

    /// <summary>Replaces one block, preferring its exact text and falling back to matching
    /// that ignores trailing whitespace on each line. The exact search comes first, so
    /// a block that matches exactly is never altered.</summary>
    private static bool ApplyBlock(
        ref string text, SearchReplace block, string newline, int number, bool secret, out string problem)
    {
        problem = "";
        var search = ToNewline(block.Search, newline);
        // A null replacement deletes the matched text.
        var replacement = ToNewline(block.Replace ?? string.Empty, newline);

        // An exact match, counted before editing; a single one is replaced.
        var exact = 0;
        var first = -1;
        // Searching again from i + 1 counts overlapping matches. "aa" occurs twice in "aaa", so
        // such a block is refused as ambiguous.
        for (var i = text.IndexOf(search, StringComparison.Ordinal); i >= 0;
             i = text.IndexOf(search, i + 1, StringComparison.Ordinal))
        {
            exact++;
            first = first < 0 ? i : first;
        }
        if (exact == 1)
        {
            text = text[..first] + replacement + text[(first + search.Length)..];
            return true;
        }
        // Several exact matches fail here without trying the fallback.
        if (exact > 1)
        {
            problem = $"the proposed change matches {exact} places in the file " +
                      $"(block {number}, starting {Describe(search, secret)})";
            return false;
        }

        // Fallback: compare line by line without trailing whitespace, so the edit still lands
        // where the change means; the rest is left alone.
        var (count, start, end) = FindIgnoringTrailingWhitespace(text, search);
        switch (count)
        {
            case 1:
                // The range starts at the beginning of the first matched line, so the block's
                // first line must match that line from its start.
                text = text[..start] + replacement + text[end..];
                return true;
            case 0:
                problem = $"the proposed change doesn't match the file " +
                          $"(block {number}, starting {Describe(search, secret)})";
                return false;
            default:
                problem = $"the proposed change matches {count} places in the file " +
                          $"(block {number}, starting {Describe(search, secret)})";
                return false;
        }
    }

    /// <summary>How a block is named in the report: its first line (tidied), short enough to
    /// recognise, or that it is secret and not shown.</summary>
    private static string Describe(string search, bool secret)
    {
        if (secret)
        {
            return "(content not shown)";
        }
        // Only the first line is shown, trimmed.
        var first = search.Split('\n')[0].Trim();
        if (first.Length > FirstLineLength)
        {
            first = first[..FirstLineLength] + "...";
        }
        return "'" + first + "'";
    }

    /// <summary>How often <paramref name="search"/> occurs in <paramref name="text"/> when a
    /// line's trailing whitespace is not compared (each line of the search against the file's
    /// line, both with trailing whitespace stripped), with the character range of a single
    /// match.</summary>
    private static (int Count, int Start, int End) FindIgnoringTrailingWhitespace(string text, string search)
    {
        var lines = search.Replace("\r\n", "\n").Split('\n').ToList();
        // A search that ends with a line ending ends "after" its last line, as the text's own
        // last line counts.
        var endsOnNewline = lines.Count > 1 && lines[^1].Length == 0;
        if (endsOnNewline)
        {
            lines.RemoveAt(lines.Count - 1);
        }
        var wanted = lines.Select(l => l.TrimEnd()).ToList();
        if (wanted.Count == 0 || wanted.All(l => l.Length == 0))
        {
            return (0, 0, 0); // a whitespace-only search matches places, not text (never "exact")
        }

        // The file's lines, each with its extent and its text without trailing whitespace.
        var file = new List<(int Start, int End, int After, string Text)>();
        // Example: "a\r\nb" gives the lines (0,1,3,"a") and (3,4,4,"b"); "a\n" gives one line, not
        // a second empty one.
        for (var pos = 0; pos <= text.Length;)
        {
            var nl = text.IndexOf('\n', pos);
            var after = nl < 0 ? text.Length : nl + 1;
            // End stops before the \r of a \r\n, so the line ending is never part of a line's
            // text.
            var end = nl < 0 ? text.Length : (nl > pos && text[nl - 1] == '\r' ? nl - 1 : nl);
            if (nl < 0 && pos == text.Length)
            {
                break; // an empty last line is not one
            }

            file.Add((pos, end, after, text[pos..end].TrimEnd()));
            if (nl < 0)
            {
                break;
            }
            pos = after;
        }

        var hits = new List<int>();
        // Every start line is tried, so overlapping matches all count.
        for (var start = 0; start + wanted.Count <= file.Count; start++)
        {
            var hit = true;
            for (var i = 0; i < wanted.Count; i++)
            {
                if (file[start + i].Text != wanted[i])
                {
                    hit = false;
                    break;
                }
            }
            if (hit)
            {
                hits.Add(start);
            }
        }

        // Start and end are zero unless there is exactly one match.
        if (hits.Count != 1)
        {
            return (hits.Count, 0, 0);
        }
        var first = file[hits[0]];
        var last = file[hits[0] + wanted.Count - 1];
        // A search that ends on a line ending keeps it in the edit (whatever whitespace the
        // file's own line carries); a search that does not, replaces the last line's tail.
        return (1, first.Start, endsOnNewline ? last.After : last.End);
    }

    /// <summary>Forward slashes, for paths shown and checksummed as relative identities.</summary>
    private static string ForwardSlashes(string path) => path.Replace('\\', '/');

    private static string FormatSize(long bytes)
    {
        // Example: 1023 gives "1023 bytes", 1536 gives "1.5 KB", and 1048576 gives "1 MB".
        if (bytes < 1024)
        {
            return bytes.ToString(CultureInfo.InvariantCulture) + " bytes";
        }
        if (bytes < 1024 * 1024)
        {
            return (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
        }
        return (bytes / (1024.0 * 1024)).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
    }
}
