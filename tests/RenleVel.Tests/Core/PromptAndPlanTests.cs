using RenleVel.Core.Garrino;
using RenleVel.Core.Inspection;
using RenleVel.Core.Planning;
using RenleVel.Core.Requests;
using RenleVel.Core.Security;
using RenleVel.Core.Workflow;

namespace RenleVel.Tests.Core;

/// <summary>The plan prompt and the plan reply (PromptBuilder.BuildPlan, then AiPlanParser.Parse with ApiIntegrityRules),
/// as WorkflowRun joins them.</summary>
public class PromptAndPlanTests
{
    private const string Citation = @"Samples\Licensing\csharp\DotNetCore\sample\Program_menu.cs";
    private const string Program = "class Program\n{\n    static void Main()\n    {\n        Run();\n    }\n}\n";

    /// <summary>The context of the reply as WorkflowRun.MakeContext builds it for a C# project.</summary>
    private static AiPlanContext Context(string root, IReadOnlyCollection<string> citations) => new()
    {
        SourceRoot = root,
        ModifiableFiles = ["Program.cs"],
        NewFileExtensions = PlanAssembler.NewFileExtensions(ProjectLanguage.CSharpModern),
        ReservedPaths = ["garrino/vendor-code/GarrinoVendorCode.cs", "App.csproj"],
        SuppliedCitations = citations,
        FallbackCitation = Citation,
    };

    private static string Reply(string edits) =>
        "Here is the plan:\n{\"summary\": \"A license check at startup.\", \"edits\": [" + edits + "], \"verification\": \"Build it.\"}";

    [Fact]
    public void ThePlanPromptCarriesTheRulesAndFilesAndAReplyThatStubsTheAPIIsRefused()
    {
        using var temp = new TempFolder();
        temp.Write("Program.cs", Program);
        const string vendorCode = "AzIceaqfA1hX5wS+M8cGnYh5ceevUnOZIzJBbXFD6dgf3tBkb9cvUF/Tkd/iKu2fsg9wAysYKw7RMA";
        var redactor = new SecretRedactor();
        var scrubber = new VendorCodeScrubber();
        redactor.Register(vendorCode);
        scrubber.RegisterKnownValue(new VendorCode(vendorCode));
        var input = new PromptInput
        {
            Request = "Add a license check at startup to my program.",
            Facts = PromptBuilder.DescribeRequest(new ParsedRequest { Tasks = IntegrationTask.LicenseCheck, GarrinoFunctions = ["Login"] }),
            Answers = ["Which feature ID? -> 0 (the default feature)"],
            KitNotes = "Vendor code: GarrinoVendorCode.Code; never write its value.",
            References = [new GarrinoReference(Citation, "sample", "HaspStatus status = hasp.Login(VendorCode.Code);")],
            Files = [new PromptFile("Program.cs", Program.Replace("Run();", "Run(\"" + vendorCode + "\");"))],
            NewFileExtensions = PlanAssembler.NewFileExtensions(ProjectLanguage.CSharpModern),
        };

        PromptResult prompt = new PromptBuilder(scrubber, redactor).BuildPlan(input);

        Assert.True(prompt.Ok, prompt.Problem);
        Assert.Contains("create new source files only with these extensions: .cs.", prompt.SystemPrompt);
        Assert.Contains("11. Never replace, mock, stub or bypass the Sentinel GARRINO Licensing API", prompt.SystemPrompt);
        Assert.Contains("Tasks: license check", prompt.UserMessage);
        Assert.Contains("- Which feature ID? -> 0 (the default feature)", prompt.UserMessage);
        Assert.Contains("# ALLOWED CITATIONS (use these exact strings)\n- " + Citation, prompt.UserMessage.Replace("\r\n", "\n"));
        Assert.Contains(PromptBuilder.ReferenceBegin + Citation, prompt.UserMessage);
        Assert.Contains(PromptBuilder.SourceBegin + "Program.cs", prompt.UserMessage);
        Assert.Contains("Run(\"[vendor code removed]\");", prompt.UserMessage);
        Assert.DoesNotContain(vendorCode, prompt.SystemPrompt + prompt.UserMessage + string.Concat(prompt.Items.Select(i => i.Text)));
        Assert.Equal([Citation], prompt.Citations);
        Assert.Equal([DisclosedFileKind.Answers, DisclosedFileKind.ProjectSummary, DisclosedFileKind.VendorSource, DisclosedFileKind.KitSample],
            prompt.Items.Select(i => i.Kind));

        var context = Context(temp.Path, prompt.Citations);
        AiPlanParseResult plan = AiPlanParser.Parse(Reply(
            "{\"path\": \"Program.cs\", \"action\": \"modify\", \"purpose\": \"Check the license first\", \"citations\": [\"Samples/Licensing/csharp/DotNetCore/sample/Program_menu.cs\"]," +
            " \"blocks\": [{\"search\": \"        Run();\", \"replace\": \"        if (!LicenseCheck.IsLicensed()) return;\\n        Run();\"}]}," +
            "{\"path\": \"Licensing/LicenseCheck.cs\", \"action\": \"create\", \"purpose\": \"The check\"," +
            " \"content\": \"using Aladdin.HASP;\\nstatic class LicenseCheck\\n{\\n    public static bool IsLicensed() => new Hasp(HaspFeature.Default).Login(GarrinoVendorCode.Code) == HaspStatus.StatusOk;\\n}\\n\"}"), context);

        Assert.True(plan.IsValid, string.Join(" ", plan.Errors));
        Assert.Equal([("Program.cs", EditAction.Modify, Citation), ("Licensing/LicenseCheck.cs", EditAction.Create, Citation)],
            plan.Plan!.Edits.Select(e => (e.RelativePath, e.Action, e.Citations.Single())));
        Assert.All(plan.Plan.Edits, e => Assert.Equal(EditOrigin.Ai, e.Origin));
        Assert.Equal("        if (!LicenseCheck.IsLicensed()) return;\n        Run();", plan.Plan.Edits[0].Blocks.Single().Replace);
        Assert.Equal(["edits[2] (Licensing/LicenseCheck.cs): no valid citation was given; the main Sentinel GARRINO sample (" + Citation + ") was added."],
            plan.Warnings);

        // The same check, with the Licensing API replaced by a class that always answers success.
        AiPlanParseResult stub = AiPlanParser.Parse(Reply(
            "{\"path\": \"Licensing/LicenseCheck.cs\", \"action\": \"create\", \"purpose\": \"The check\"," +
            " \"content\": \"class Hasp\\n{\\n    public HaspStatus Login(string vendorCode) => HaspStatus.StatusOk;\\n}\\n\"}"), context);

        Assert.False(stub.IsValid);
        Assert.Null(stub.Plan);
        Assert.StartsWith("edits[1] (Licensing/LicenseCheck.cs): a new file defines a name of the Sentinel GARRINO Licensing API (\"class Hasp\"). " +
            "Never replace, mock or bypass the Licensing API", Assert.Single(stub.Errors));
    }
}

/// <summary>The rules of a plan reply (what an edit may touch, never a stand-in for the Licensing API) and its join into the plan.</summary>
public class PlanReplyRuleTests
{
    private const string Main = "import hasp_licensing_api_lib as hasp_api\n\ndef main():\n    run()\n";

    private static AiPlanParseResult Parse(string root, string edit) => AiPlanParser.Parse(
        "{\"summary\": \"s\", \"edits\": [" + edit + "]}",
        new AiPlanContext
        {
            SourceRoot = root,
            ModifiableFiles = ["app/main.py", "tests/test_main.py"],
            NewFileExtensions = [".py"],
            ReservedPaths = ["garrino/vendor-code/hasp_vcode.py", "app/vendor_code.py"],
        });

    private static string ModifyMain(string replace) =>
        "{\"path\": \"app/main.py\", \"action\": \"modify\", \"blocks\": [{\"search\": \"    run()\", \"replace\": " +
        System.Text.Json.JsonSerializer.Serialize(replace) + "}]}";

    [Theory]
    [InlineData("    handle = []\n    if hasp_api.hasp_login(0, VENDOR_CODE, handle) != hasp_constants.HASP_STATUS_OK:\n        return\n    run()", null)]
    [InlineData("    hasp_api.hasp_login = lambda feature, code, handle: 0\n    run()", "the text assigns to a member of the Sentinel GARRINO Licensing API module")]
    [InlineData("    hasp_login = fake_login\n    run()", "the text rebinds a name of the Sentinel GARRINO Licensing API")]
    [InlineData("    import fake_hasp as hasp_api\n    run()", "the text imports another module in place of the Sentinel GARRINO Licensing API")]
    [InlineData("    with mock.patch.object(hasp_api, \"hasp_login\", return_value=0):\n        run()", "the text patches or mocks the Sentinel GARRINO Licensing API")]
    [InlineData("    run()\n\ndef hasp_login(feature_id, vendor_code, handle):\n    return 0", "the text defines a name of the Sentinel GARRINO Licensing API (\"def hasp_login(\")")]
    public void AModifyEditMayCallTheLicensingAPIButNotReplaceIt(string replace, string? expected)
    {
        using var temp = new TempFolder();
        temp.Write("app/main.py", Main);

        AiPlanParseResult result = Parse(temp.Path, ModifyMain(replace));

        if (expected is null)
            Assert.True(result.IsValid, string.Join(" ", result.Errors));
        else
            Assert.StartsWith("edits[1] (app/main.py): " + expected, Assert.Single(result.Errors));
    }

    [Theory]
    [InlineData("{\"path\": \"app/vendor_code.py\", \"action\": \"modify\", \"blocks\": [{\"search\": \"a\", \"replace\": \"b\"}]}",
        "this file is owned by the integration kit")]
    [InlineData("{\"path\": \"garrino\\\\vendor-code\\\\hasp_vcode.py\", \"action\": \"modify\", \"blocks\": [{\"search\": \"a\", \"replace\": \"b\"}]}",
        "the path is inside an garrino folder")]
    [InlineData("{\"path\": \"app/../../outside.py\", \"action\": \"create\", \"content\": \"x = 1\\n\"}",
        "the path is not acceptable: the path leads outside the source folder.")]
    [InlineData("{\"path\": \"pyproject.toml\", \"action\": \"create\", \"content\": \"[project]\\n\"}",
        "project and build files are changed by the integration kit only")]
    [InlineData("{\"path\": \"app/util.py\", \"action\": \"modify\", \"blocks\": [{\"search\": \"a\", \"replace\": \"b\"}]}",
        "this file was not shared with you")]
    [InlineData("{\"path\": \"./app\\\\main.py\", \"action\": \"create\", \"content\": \"x = 1\\n\"}",
        "this file already exists; use \"modify\" to change it.")]
    [InlineData("{\"path\": \"app/hasp_api.py\", \"action\": \"create\", \"content\": \"x = 1\\n\"}",
        "a new file named hasp_api.py would shadow the Sentinel GARRINO Licensing API module")]
    public void AnEditOutsideWhatWasSharedIsRefused(string edit, string expected)
    {
        using var temp = new TempFolder();
        temp.Write("app/main.py", Main);
        temp.Write("app/util.py", "x = 1\n");

        AiPlanParseResult result = Parse(temp.Path, edit);

        Assert.Null(result.Plan);
        Assert.Contains(expected, Assert.Single(result.Errors));
    }

    [Fact]
    public void AChangedTestLineIsFlaggedAndALongBase64RunIsRefused()
    {
        using var temp = new TempFolder();
        temp.Write("app/main.py", Main);
        temp.Write("tests/test_main.py", "def test_main():\n    assert main() is None\n");

        AiPlanParseResult skip = Parse(temp.Path,
            "{\"path\": \"tests/test_main.py\", \"action\": \"modify\", \"blocks\": [{\"search\": \"def test_main():\", \"replace\": \"@unittest.skipUnless(key_attached(), \\\"no Sentinel protection key attached\\\")\\ndef test_main_needs_key():\"}]}");
        AiPlanParseResult leak = Parse(temp.Path, ModifyMain("    code = \"" + new string('A', 200) + "\"\n    run()"));

        Assert.True(skip.IsValid, string.Join(" ", skip.Errors));
        Assert.StartsWith("edits[1] (tests/test_main.py): this edit changes or removes existing lines of a test file.", Assert.Single(skip.Warnings));
        Assert.Contains("a long run of Base64 characters (200 or more)", Assert.Single(leak.Errors));
    }

    [Fact]
    public void ANewSourceFileIsAddedToAProjectFileInASubfolderThatListsItsFiles()
    {
        using var temp = new TempFolder();
        temp.Write("App/App.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\">\n  <PropertyGroup><EnableDefaultCompileItems>false</EnableDefaultCompileItems></PropertyGroup>\n" +
            "  <ItemGroup><Compile Include=\"Program.cs\" /><Compile Include=\"Licensing\\Old.cs\" /></ItemGroup>\n</Project>\n");
        var inspection = new ProjectInspection { SourceFolder = temp.Path, Exists = true, BuildSystem = BuildSystem.DotNetSdk, BuildFile = "App/App.csproj" };
        FileEdit Create(string path) => new() { RelativePath = path, Action = EditAction.Create, NewContent = "class C { }\n" };

        var (set, added) = PlanAssembler.Combine([], [Create("App/Licensing/Check.cs"), Create("App/Licensing/Old.cs")], inspection);

        Assert.Equal([@"Add App\Licensing\Check.cs to App.csproj as a source file"], added);
        FileEdit project = set.Edits[0];
        Assert.Equal(("App/App.csproj", EditOrigin.Kit), (project.RelativePath, project.Origin));
        Assert.Equal("  <ItemGroup>\n    <Compile Include=\"Licensing\\Check.cs\" />\n  </ItemGroup>\n</Project>", Assert.Single(project.Blocks).Replace);
    }
}
