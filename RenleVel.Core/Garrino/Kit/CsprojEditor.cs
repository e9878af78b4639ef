using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using RenleVel.Core.Planning;

namespace RenleVel.Core.Garrino.Kit;

/// <summary>
/// Reading and planning edits for the test project's <c>.csproj</c>.
///
/// The file is read and written byte-for-byte except for the inserted blocks: every edit is a
/// text patch through <see cref="TextPatcher"/>, never a re-serialization of the document,
/// because the project file is user-owned and contains content the kit matcher never touches.
/// <c>System.Xml.Linq</c> only validates the document and locates the <c>RootNamespace</c>
/// element (a read); the <see cref="CSharpTargetsImport"/> match is a Regex over the same text,
/// so both locate byte offsets in the exact string that becomes the backup — in particular CRLF
/// projects, whose line endings and per-file indentation must survive.
///
/// The edit adds, when missing, a library <c>Reference</c> or the pinned <c>PackageReference</c>,
/// a <c>None</c> item copying data files to the output, and a <c>Compile</c> item for
/// manual-fallback copies. It inserts right before the <c>Microsoft.CSharp.targets</c> import
/// line; a project without that line (SDK style, or a non-developer's) gets the block before the
/// closing <c>Project</c> tag instead. Whether a module reference is actually missing is not
/// decided here: the caller supplies the result of <see cref="KitDiagnostics.ReferenceVerdict"/>.
/// </summary>
internal static class CsprojEditor
{
    /// <summary>
    /// A null reference, an empty CopyToOutput list or a null CompileFile adds nothing for that
    /// part.
    /// </summary>
    public sealed record Request(
        bool IsSdkStyle,                                  // legacy projects import MSBuildToolsPath targets file; SDK style has no such import line
        (string Include, string Path)? AssemblyReference, // (Reference Include, HintPath), e.g. ("hasp_net_windows", @"garrino\hasp_net_windows.dll")
        IReadOnlyList<string> CopyToOutput,               // data files (CSV) missing from the csproj, project-relative, copied to the output directory
        (string Include, string Version)? PackageReference,
        string? CompileFile);                             // vendored manual-fallback source, project-relative

    /// <summary>
    /// The <c>RootNamespace</c> value as Visual Studio would resolve it, or null when the
    /// document defines none. Reading from the parsed document (rather than matching text)
    /// also handles the namespace written on its own line. XML escapes (<c>&amp;</c>,
    /// <c>&lt;</c>, <c>&gt;</c>) are already decoded in <see cref="XElement.Value"/>.
    /// </summary>
    public static string? ReadRootNamespace(string text)
    {
        // Invalid XML gives null instead of an exception, so the caller can fall back to its own
        // namespace.
        try
        {
            // Takes the first RootNamespace anywhere in the document, whatever its PropertyGroup
            // or condition; a blank value counts as none.
            var value = XDocument.Parse(text).Root?
                .Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "RootNamespace")?.Value.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch (XmlException) { return null; }
    }

    /// <summary>
    /// True when the project disables default compile globbing — <c>EnableDefaultCompileItems</c>
    /// or <c>EnableDefaultItems</c> set to false. With globbing off, a source file that exists on
    /// disk is invisible to the compiler, so the planner must add an explicit <c>Compile</c> item
    /// whether or not the kit copies the ".cs"; with it on, the file's mere presence is enough and
    /// the list would only gain redundant duplicates.
    /// </summary>
    public static bool DefaultCompileItemsDisabled(string text)
    {
        try
        {
            // Root is never null after a successful parse. Any matching element counts, even one
            // in a conditional group.
            return XDocument.Parse(text).Root!.Descendants().Any(e =>
                e.Name.LocalName is "EnableDefaultCompileItems" or "EnableDefaultItems"
                && e.Value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase));
        }
        catch (XmlException) { return false; }
    }

    // The legacy targets import line — the planner's anchor for where the new blocks are
    // inserted (they go immediately before it). Matched by shape: whitespace-insensitive, so a
    // restyled project still anchors correctly. SDK-style projects have no such line and get the
    // blocks before the closing Project tag instead.
    private static readonly Regex CSharpTargetsImport = new(
        @"<Import\s+Project\s*=\s*[""']\$\(MSBuildToolsPath\)\\Microsoft\.CSharp\.targets[""']\s*/>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Plans the additions as search/replace blocks against <paramref name="text"/>; each block
    /// inserts a whole <c>ItemGroup</c> immediately before the <c>Microsoft.CSharp.targets</c>
    /// import (or, for projects without one, immediately before the closing <c>Project</c> tag).
    /// Returns false when the document is not valid XML or has no closing <c>Project</c> tag;
    /// returns true with no blocks when nothing needs adding.
    /// </summary>
    public static bool TryEdit(string text, Request request,
        out IReadOnlyList<SearchReplace> blocks, out string? error)
    {
        // Assigned first so the out parameter is set on every return path.
        blocks = [];

        // The parsed document is only a validity check; all offsets below come from the raw text.
        try { XDocument.Parse(text); }
        catch (XmlException e) { error = $"The project file is not valid XML ({e.Message})."; return false; }

        var patch = new TextPatcher(text);
        // The new lines reuse the file's line ending and indent unit, so a CRLF project indented
        // with two spaces stays that way.
        var lineEnding = patch.NewLine;
        var indentUnit = patch.IndentUnit();

        var addition = new StringBuilder();
        if (request.AssemblyReference is var (include, hintPath)
            && !Regex.IsMatch(text, @"<Reference\s+Include\s*=\s*""" + Regex.Escape(include) + @"[,""]", RegexOptions.IgnoreCase))
        {
            addition.Append(indentUnit).Append("<ItemGroup>").Append(lineEnding);
            addition.Append(indentUnit).Append(indentUnit).Append("<Reference Include=\"").Append(include).Append("\">").Append(lineEnding);
            addition.Append(indentUnit).Append(indentUnit).Append(indentUnit).Append("<HintPath>").Append(Escape(hintPath)).Append("</HintPath>").Append(lineEnding);
            addition.Append(indentUnit).Append(indentUnit).Append("</Reference>").Append(lineEnding);
            addition.Append(indentUnit).Append("</ItemGroup>").Append(lineEnding);
        }

        if (request.PackageReference is var (package, packageVersion)
            && !Regex.IsMatch(text, @"<PackageReference\s+Include\s*=\s*""" + Regex.Escape(package) + @"""", RegexOptions.IgnoreCase))
        {
            addition.Append(indentUnit).Append("<ItemGroup>").Append(lineEnding);
            addition.Append(indentUnit).Append(indentUnit).Append("<PackageReference Include=\"").Append(package)
                .Append("\" Version=\"").Append(packageVersion).Append("\" />").Append(lineEnding);
            addition.Append(indentUnit).Append("</ItemGroup>").Append(lineEnding);
        }

        // A data file counts as present when any item already includes it, whatever the item type;
        // the check uses the escaped path and ignores case.
        var filesToCopy = request.CopyToOutput.Where(f => !text.Contains("Include=\"" + Escape(f) + "\"", StringComparison.OrdinalIgnoreCase)).ToList();
        if (filesToCopy.Count > 0)
        {
            addition.Append(indentUnit).Append("<ItemGroup>").Append(lineEnding);
            foreach (var file in filesToCopy)
            {
                addition.Append(indentUnit).Append(indentUnit).Append("<None Include=\"").Append(Escape(file)).Append("\">").Append(lineEnding);
                addition.Append(indentUnit).Append(indentUnit).Append(indentUnit).Append("<CopyToOutputDirectory>PreserveNewest</CopyToOutputDirectory>").Append(lineEnding);
                // Link is only the file name, so garrino\x.dll lands in the output root next to
                // the executable; the Replace lets GetFileName split on backslashes on any
                // platform.
                addition.Append(indentUnit).Append(indentUnit).Append(indentUnit).Append("<Link>").Append(Escape(Path.GetFileName(file.Replace('\\', '/')))).Append("</Link>").Append(lineEnding);
                addition.Append(indentUnit).Append(indentUnit).Append("</None>").Append(lineEnding);
            }
            addition.Append(indentUnit).Append("</ItemGroup>").Append(lineEnding);
        }

        if (request.CompileFile is { } compileFile && !text.Contains("Include=\"" + Escape(compileFile) + "\"", StringComparison.OrdinalIgnoreCase))
        {
            addition.Append(indentUnit).Append("<ItemGroup>").Append(lineEnding);
            addition.Append(indentUnit).Append(indentUnit).Append("<Compile Include=\"").Append(Escape(compileFile)).Append("\" />").Append(lineEnding);
            addition.Append(indentUnit).Append("</ItemGroup>").Append(lineEnding);
        }

        // Nothing missing: success with no blocks and no patch.
        if (addition.Length == 0)
        {
            error = null;
            return true;
        }

        var importMatch = CSharpTargetsImport.Match(text);
        int insertAt;
        // An SDK-style project ignores any import match and always anchors on the closing tag.
        if (!request.IsSdkStyle && importMatch.Success)
        {
            // Legacy projects: insert on the import's own line, above it.
            insertAt = patch.LineStart(importMatch.Index);
        }
        else
        {
            // SDK-style project (or no import match): insert on the closing tag's line, above it.
            var closingTag = text.LastIndexOf("</Project>", StringComparison.Ordinal);
            if (closingTag < 0)
            {
                error = "The project file has no closing Project tag.";
                return false;
            }
            // Starting at the line start puts the block above the anchor line and leaves that
            // line's own indentation untouched.
            insertAt = patch.LineStart(closingTag);
        }
        // All ItemGroups go in as one contiguous insert, in the order Reference, PackageReference,
        // None, Compile.
        patch.Insert(insertAt, addition.ToString());

        return patch.TryBuild(out blocks, out error);
    }

    /// <summary>
    /// SecurityElement.Escape turns &amp; &lt; &gt; " ' into entities, so "R&amp;D.csv" becomes
    /// "R&amp;amp;D.csv" in both the presence checks and the written items.
    /// </summary>
    private static string Escape(string value) => System.Security.SecurityElement.Escape(value);
}
