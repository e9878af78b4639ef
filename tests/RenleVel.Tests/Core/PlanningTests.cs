using System.Text;
using RenleVel.Core.Planning;

namespace RenleVel.Tests.Core;

/// <summary>Preview and apply of a change set (ChangePreview, then ChangeApplier, as WorkflowRun joins them).</summary>
public class PlanningTests
{
    private static FileEdit Modify(string path, string search, string replace) =>
        new() { RelativePath = path, Action = EditAction.Modify, Blocks = [new SearchReplace(search, replace)] };

    private static FileEdit Create(string path, string content, EditOrigin origin = EditOrigin.Ai) =>
        new() { RelativePath = path, Action = EditAction.Create, NewContent = content, Origin = origin };

    /// <summary>Preview, then apply with the set's own paths approved, as WorkflowRun.ApplyBundleAsync does.</summary>
    private static (PreviewResult Preview, ApplyResult Result) PreviewAndApply(string root, params FileEdit[] edits)
    {
        var set = new ChangeSet(edits);
        PreviewResult preview = ChangePreview.Build(set, root);
        var approved = new HashSet<string>(set.Paths, StringComparer.OrdinalIgnoreCase);
        return (preview, ChangeApplier.Apply(set, preview, root, approved, garrinoRoot: null));
    }

    [Fact]
    public void PreviewAndApplyModifiesAndCreatesFiles()
    {
        using var temp = new TempFolder();
        temp.Write("src/Program.cs", "class P\n{\n    void Main() { }\n}\n");

        var (preview, result) = PreviewAndApply(temp.Path,
            Modify("src/Program.cs", "void Main() { }", "void Main() { Login(); }"),
            Create("src/Licensing/Check.cs", "class Check { }\n"));

        Assert.True(preview.IsValid, string.Join(" ", preview.Errors));
        Assert.Contains("-    void Main() { }\n+    void Main() { Login(); }\n", preview.Files[0].Diff);
        Assert.True(result.Succeeded, string.Join(" ", result.Errors));
        Assert.Equal("class P\n{\n    void Main() { Login(); }\n}\n", File.ReadAllText(temp["src/Program.cs"]));
        Assert.Equal("class Check { }\n", File.ReadAllText(temp["src/Licensing/Check.cs"]));
        Assert.Equal([(@"src\Program.cs", EditAction.Modify, false), (@"src\Licensing\Check.cs", EditAction.Create, true)],
            result.Applied.Select(a => (a.RelativePath, a.Action, a.Created)));
        Assert.Equal(PathSafety.Sha256HexOfFile(temp["src/Licensing/Check.cs"]), result.Applied[1].NewSha256);
        Assert.Equal([Path.Combine("src", "Licensing")], result.CreatedDirectories);
    }

    [Fact]
    public void ApplyRefusesAPathOutsideTheFolderAndWritesNothing()
    {
        using var temp = new TempFolder();
        Directory.CreateDirectory(temp["root"]);

        var (preview, result) = PreviewAndApply(temp["root"],
            Create("inside.txt", "ok\n"), Create("../outside.txt", "escaped\n"));

        Assert.Equal(["../outside.txt: the path leads outside the source folder"], preview.Errors);
        Assert.False(result.Succeeded);
        Assert.Contains("../outside.txt: the path leads outside the source folder", result.Errors);
        Assert.Empty(result.Applied);
        Assert.False(File.Exists(temp["outside.txt"]));
        Assert.False(File.Exists(temp["root/inside.txt"]));
    }

    [Theory]
    [InlineData("", "(empty path): the path is empty")]
    [InlineData("/etc/passwd", "the path must be relative")]
    [InlineData(".", "the source folder itself")]
    [InlineData("garrino/hasp_api.cs", "belongs to the integration kit")]
    [InlineData("linked/a.cs", "goes through a link")]
    public void PreviewRefusesPathsItMayNotWrite(string path, string expected)
    {
        using var temp = new TempFolder();
        Directory.CreateSymbolicLink(temp["linked"], Path.GetTempPath());

        PreviewResult preview = ChangePreview.Build(new ChangeSet([Create(path, "x\n")]), temp.Path);

        Assert.Empty(preview.Files);
        Assert.Contains(expected, Assert.Single(preview.Errors));
    }

    [Fact]
    public void PathSafetyTakesADriveRootAsTheSourceFolder()
    {
        string root = Path.GetPathRoot(Path.GetTempPath())!; // C:\ on Windows, / here

        Assert.Equal(Path.Combine(root, "src", "a.cs"), PathSafety.ResolveRelative(root, @"src\a.cs", out string? refusal));
        Assert.Null(refusal);
        Assert.Equal(root, PathSafety.WithSeparator(root));
    }

    [Fact]
    public void ValidateChecksTheSetAsAWhole()
    {
        using var temp = new TempFolder();
        using var garrino = new TempFolder();
        string inGarrino = garrino.Write("hasp_api.h", "h\n");
        string elsewhere = temp.Write("other/hasp_api.h", "h\n");
        FileEdit Copy(string to, string from) =>
            new() { RelativePath = to, Action = EditAction.CopyFile, CopySourcePath = from, Origin = EditOrigin.Kit };
        var set = new ChangeSet([
            Copy("garrino/hasp_api.h", inGarrino),   // the kit may write in garrino, from the GARRINO folder
            Copy("garrino/b.h", elsewhere),
            Create("a.cs", "1\n"), Create("A.cs", "2\n"),
            Create("unapproved.cs", "3\n"),
        ]);
        var approved = new HashSet<string>(["garrino\\hasp_api.h", "garrino\\b.h", "a.cs"], StringComparer.OrdinalIgnoreCase);

        ValidationResult result = ChangeSetValidator.Validate(set, temp.Path, approved, garrino.Path);

        Assert.False(result.IsValid);
        Assert.Equal([
            "garrino/b.h: the file to copy is not inside the Sentinel GARRINO folder",
            "A.cs: there is more than one edit for this file",
            "unapproved.cs: the file was not approved to be written",
        ], result.Errors);
        Assert.StartsWith("(source folder): ",
            ChangeSetValidator.Validate(set, temp["gone"], approved, garrino.Path).Errors.Single());
    }

    [Fact]
    public void ApplyStopsWhollyWhenAFileChangedAfterThePreview()
    {
        using var temp = new TempFolder();
        temp.Write("a.txt", "one\n");
        var set = new ChangeSet([Create("new.txt", "new\n"), Modify("a.txt", "one", "two")]);
        PreviewResult preview = ChangePreview.Build(set, temp.Path);
        temp.Write("a.txt", "one\nedited meanwhile\n");

        ApplyResult result = ChangeApplier.Apply(set, preview, temp.Path, new HashSet<string>(set.Paths), null);

        Assert.False(result.Succeeded);
        Assert.Equal(["a.txt: the file changed after the preview was made", "Nothing was changed."], result.Errors);
        Assert.False(File.Exists(temp["new.txt"]));
        Assert.Equal("one\nedited meanwhile\n", File.ReadAllText(temp["a.txt"]));
    }

    [Theory]
    [InlineData("utf-8-bom")]
    [InlineData("utf-16le")]
    [InlineData("utf-16be")]
    [InlineData("latin1")]
    public void ApplyKeepsTheEncodingBomAndLineEndings(string name)
    {
        Encoding encoding = name switch
        {
            "utf-8-bom" => new UTF8Encoding(true),
            "utf-16le" => new UnicodeEncoding(false, true),
            "utf-16be" => new UnicodeEncoding(true, true),
            _ => Encoding.Latin1,
        };
        using var temp = new TempFolder();
        File.WriteAllBytes(temp["f.cs"], [.. encoding.GetPreamble(), .. encoding.GetBytes("// Größe\r\nint x = 1;\r\n")]);

        var (preview, result) = PreviewAndApply(temp.Path, Modify("f.cs", "int x = 1;\n", "int x = 2;\nint y = 3;\n"));

        byte[] written = File.ReadAllBytes(temp["f.cs"]);
        if (name == "latin1")
        {
            Assert.Equal(["f.cs: the file is not UTF-8 or UTF-16 text, so it is not edited"], preview.Errors);
            Assert.False(result.Succeeded);
            return;
        }
        Assert.True(result.Succeeded, string.Join(" ", result.Errors));
        Assert.Equal([.. encoding.GetPreamble(), .. encoding.GetBytes("// Größe\r\nint x = 2;\r\nint y = 3;\r\n")], written);
        Assert.Equal(preview.Files[0].SizeBytes, written.Length);
    }

    [Theory]
    [InlineData("", "a\nb\n", "/dev/null", "--- /dev/null\n+++ b/n.cs\n@@ -0,0 +1,2 @@\n+a\n+b\n")]
    [InlineData("1\n2\n3\n4\n5\n6\n7\n8\n9\n10\n11\n12\n13\n", "1\n2\n3\n4\nX\n6\n7\n8\n9\n10\n11\n12\nY\n", "a/n.cs",
        "--- a/n.cs\n+++ b/n.cs\n@@ -2,7 +2,7 @@\n 2\n 3\n 4\n-5\n+X\n 6\n 7\n 8\n@@ -10,4 +10,4 @@\n 10\n 11\n 12\n-13\n+Y\n")]
    [InlineData("a\nb", "a\nb\nc", "a/n.cs", "--- a/n.cs\n+++ b/n.cs\n@@ -1,2 +1,3 @@\n a\n-b\n\\ No newline at end of file\n+b\n+c\n\\ No newline at end of file\n")]
    public void UnifiedDiffWritesHunksWithContext(string oldText, string newText, string oldName, string expected)
    {
        Assert.Equal(expected, UnifiedDiff.Create(oldText, newText, oldName, "b/n.cs"));
    }
}
