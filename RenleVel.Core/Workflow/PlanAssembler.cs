/*
 * Builds one change set from the kit's edits and the AI's edits, and folds the results of
 * successive apply passes into one. Combine copies the kit edits and uses ProjectItemFor to find
 * which AI-created files need a project-file entry. It writes one search-and-replace block per
 * file, attaching them to the kit's own edit of the project file when there is one. It then
 * appends the AI edits last. Merge matches files by normalized path, ignoring case, so a later
 * pass updates the entry from an earlier pass rather than duplicating it.
 */
using RenleVel.Core.Inspection;
using RenleVel.Core.Garrino;
using RenleVel.Core.Garrino.Kit;
using RenleVel.Core.Planning;

namespace RenleVel.Core.Workflow;

/// <summary>Joins the kit's fixed edits with the AI's edits into one change set.</summary>
internal static class PlanAssembler
{
    /// <summary>The extensions the target's getting-started code takes for a new file.</summary>
    public static IReadOnlyList<string> NewFileExtensions(ProjectLanguage language) => language switch
    {
        ProjectLanguage.C => [".c", ".h"],
        ProjectLanguage.Cpp => [".cpp", ".cc", ".cxx", ".h", ".hpp", ".hh", ".hxx"],
        ProjectLanguage.CSharpNetFramework or ProjectLanguage.CSharpModern => [".cs"],
        ProjectLanguage.Java => [".java"],
        _ => [".py"],
    };

    /// <summary>Join the two sets of edits, and hand back what the join asked of the build itself.</summary>
    public static (ChangeSet Plan, IReadOnlyList<string> Added) Combine(
        IReadOnlyList<FileEdit> kitEdits,
        IReadOnlyList<FileEdit> aiEdits,
        ProjectInspection inspection)
    {
        var edits = new List<FileEdit>(kitEdits);
        var added = new List<string>();

        // The AI's new source files, and the build item each one belongs under. A new file that the
        // project never lists is not compiled, so each one is added to the project file here; where
        // the build system names no such item, the file is left as it is.
        var newFiles = aiEdits
            .Where(e => e.Action == EditAction.Create)
            .Select(e => (Edit: e, Item: ProjectItemFor(e.RelativePath, inspection)))
            .Where(x => x.Item is not null)
            .ToList();

        // Nothing is touched when no new file maps to a build item or the inspection found no
        // build file.
        if (newFiles.Count > 0 && inspection.BuildFile is not null)
        {
            var projectPath = ChangeSet.NormalizeRelativePath(inspection.BuildFile);
            var projectFull = Path.Combine(inspection.SourceFolder, projectPath.Replace('\\', Path.DirectorySeparatorChar));
            var projectFolder = Path.GetDirectoryName(projectFull)!;
            var moves = new List<SearchReplace>();
            var projectFile = Path.GetFileName(projectFull);
            string projectContent;
            // An unreadable project file gives empty content, so the duplicate check below finds
            // nothing and every new file gets an entry.
            try { projectContent = File.ReadAllText(projectFull); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { projectContent = ""; }

            foreach (var (edit, item) in newFiles)
            {
                var filePath = Path.Combine(inspection.SourceFolder, ChangeSet.NormalizeRelativePath(edit.RelativePath).Replace('\\', Path.DirectorySeparatorChar));
                // The include path is relative to the project's folder and uses backslashes; e.g.
                // project "app/app.vcxproj" and new file "app/src/a.cpp" give "src\a.cpp".
                var include = Path.GetRelativePath(projectFolder, filePath).Replace('/', '\\');
                // The match is on the escaped Include attribute text, ignoring case, against the
                // project content read from disk.
                if (projectContent.Contains($"Include=\"{System.Security.SecurityElement.Escape(include)}\"",
                        StringComparison.OrdinalIgnoreCase))
                    continue;                       // already taken — say nothing, do nothing
                // Each block swaps the closing </Project> tag for a new ItemGroup followed by the
                // tag again, so applying several blocks in turn adds one group each and still
                // leaves a closing tag.
                moves.Add(new SearchReplace(
                    "</Project>",
                    $"  <ItemGroup>\n    <{item} Include=\"{System.Security.SecurityElement.Escape(include)}\" />\n  </ItemGroup>\n</Project>"));
                added.Add($"Add {ChangeSet.NormalizeRelativePath(edit.RelativePath)} to {projectFile} as a source file");
            }
            // At this point the list holds only kit edits, so this finds a kit Modify edit of the
            // same project file, if any.
            var projectEdit = edits.FindIndex(e => e.Action == EditAction.Modify
                && string.Equals(ChangeSet.NormalizeRelativePath(e.RelativePath), projectPath, StringComparison.OrdinalIgnoreCase));

            if (moves.Count > 0)
            {
                if (projectEdit >= 0)
                {
                    var e = edits[projectEdit];
                    // The new blocks go after the kit's own blocks, so the kit's changes to the
                    // file are applied first.
                    edits[projectEdit] = e with { Blocks = [.. e.Blocks, .. moves] };
                }
                else
                    edits.Add(new FileEdit
                    {
                        RelativePath = inspection.BuildFile,
                        Action = EditAction.Modify,
                        Blocks = moves,
                        Origin = EditOrigin.Kit,
                        Purpose = $"Add the new source file(s) to {projectFile}",
                    });
            }
        }

        // AI edits come after all kit and project-file edits in the final change set.
        edits.AddRange(aiEdits);
        return (new ChangeSet(edits), added);
    }

    /// <summary>The build item an AI-authored file is listed under, when the build system will say.</summary>
    static string? ProjectItemFor(string relativePath, ProjectInspection inspection)
    {
        var extension = Path.GetExtension(relativePath).ToLowerInvariant();
        switch (inspection.BuildSystem)
        {
            case BuildSystem.MsBuildCpp:
                return extension switch
                {
                    ".c" or ".cpp" or ".cxx" or ".cc" => "ClCompile",
                    ".h" or ".hpp" or ".hxx" or ".hh" => "ClInclude",
                    _ => null,
                };
            case BuildSystem.MsBuildLegacyDotNet:
                return extension == ".cs" ? "Compile" : null;
            case BuildSystem.DotNetSdk:
                // For SDK-style projects, an explicit Compile item is returned only when
                // CsprojEditor.DefaultCompileItemsDisabled reports true for the project text.
                if (extension != ".cs" || inspection.BuildFile is null) return null;
                try
                {
                    var project = File.ReadAllText(Path.Combine(inspection.SourceFolder,
                        inspection.BuildFile.Replace('/', Path.DirectorySeparatorChar)));
                    return CsprojEditor.DefaultCompileItemsDisabled(project) ? "Compile" : null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // If the project file cannot be read, the file gets no item and is left
                    // unlisted.
                    return null;
                }
            default:
                return null;
        }
    }

    public static ApplyResult? Merge(ApplyResult? total, ApplyResult next)
    {
        // On the first pass there is nothing to merge into, so the new result stands as is.
        if (total is null) return next;
        var applied = total.Applied.ToList();
        foreach (var file in next.Applied)
        {
            var index = applied.FindIndex(a =>
                string.Equals(ChangeSet.NormalizeRelativePath(a.RelativePath),
                    ChangeSet.NormalizeRelativePath(file.RelativePath), StringComparison.OrdinalIgnoreCase));
            if (index < 0) applied.Add(file);
            else
            {
                var before = applied[index];
                // Created wins over Replaced. E.g. created in pass one and replaced in pass two
                // gives Created true and Replaced false, while NewSha256 takes the latest hash.
                var created = before.Created || file.Created;   // created in pass one, kept in pass two
                applied[index] = before with
                {
                    NewSha256 = file.NewSha256,
                    Created = created,
                    Replaced = !created && (before.Replaced || file.Replaced),
                };
            }
        }
        // Created directories are a union of both passes, with duplicates removed ignoring case.
        var directories = total.CreatedDirectories.ToList();
        foreach (var directory in next.CreatedDirectories)
            if (!directories.Contains(directory, StringComparer.OrdinalIgnoreCase)) directories.Add(directory);
        // Succeeded and Errors come only from the latest pass and are not combined with the
        // earlier ones.
        return new ApplyResult
        {
            Succeeded = next.Succeeded,
            Applied = applied,
            CreatedDirectories = directories,
            Errors = next.Errors,
        };
    }
}
