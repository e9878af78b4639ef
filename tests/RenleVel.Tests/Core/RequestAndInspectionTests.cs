using RenleVel.Core.Inspection;
using RenleVel.Core.Requests;

namespace RenleVel.Tests.Core;

/// <summary>Understanding a request (RequestParser) and inspecting a project folder (ProjectInspector, SourceScanner).</summary>
public sealed class RequestAndInspectionTests
{
    [Fact]
    public void ARequestIsUnderstood()
    {
        var parsed = RequestParser.Parse(
            @"In C:\Projects\Billing, integrate a license check when the application starts with hasp_login(feature, vendor_code, &handle) " +
            "and hasp_logout. Commit before changing and use a descriptive commit note.");

        Assert.Equal(@"C:\Projects\Billing", parsed.SourceFolder);
        Assert.Equal(IntegrationTask.LicenseCheck, parsed.Tasks);
        Assert.Equal(PlacementHint.Startup, parsed.Placement);
        Assert.Equal(SafetyStep.Commit, parsed.SafetyStep);
        Assert.True(parsed.WantsDescriptiveCommitMessage);
        Assert.Equal(["hasp_login(feature, vendor_code, &handle)", "hasp_logout"], parsed.GarrinoFunctions);
        Assert.True(parsed.IsSupported);
        Assert.Empty(parsed.Unclear);
    }

    [Fact]
    public void AProjectThatIsAGitRepositoryIsInspected()
    {
        using var folder = new TempFolder();
        folder.Write("Billing/Billing.csproj",
            "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
        folder.Write("Billing/Program.cs", "// The start.\nusing System;\n\nConsole.WriteLine(Settings.Load(\"app.cfg\"));\n");
        folder.Write("Billing/Settings.cs",
            "static class Settings\n{\n    public static string Load(string path)\n    {\n        return File.ReadAllText(path);\n    }\n}\n");
        folder.Git("init", "-q", "-b", "main");
        folder.Git("add", "-A");
        folder.Git("commit", "-q", "-m", "start");
        folder.Write("notes.txt", "not committed");

        var inspection = new ProjectInspector(new GitCli()).Inspect(folder.Path, RequestParser.Parse("Encrypt the settings"), null);

        Assert.True(inspection.IsSupported);
        Assert.Equal(RenleVel.Core.Garrino.ProjectLanguage.CSharpModern, inspection.Language);
        Assert.Equal(BuildSystem.DotNetSdk, inspection.BuildSystem);
        Assert.Equal("Billing/Billing.csproj", inspection.BuildFile);
        var entry = Assert.Single(inspection.EntryPoints);
        Assert.Equal(("Billing/Program.cs", 4, CodeLocationKinds.TopLevelStatements), (entry.RelativePath, entry.Line, entry.Kind));
        Assert.Equal([(CodeLocationKinds.SettingsLoad, 3), (CodeLocationKinds.SettingsFileRead, 5)],
            inspection.SettingsLocations.Select(s => (s.Kind, s.Line)));
        Assert.True(inspection.Git.IsRepository);
        Assert.Equal("main", inspection.Git.Branch);
        Assert.Equal(["notes.txt"], inspection.Git.ChangedFiles);
    }

    [Theory]
    [InlineData("Add a license check to \"C:\\My Projects\\App\".", "C:\\My Projects\\App")]
    [InlineData("Add a license check to C:\\My Projects\\App.", "C:\\My")]
    [InlineData("Add a license check to /home/vendor/app. Encrypt/decrypt nothing.", "/home/vendor/app")]
    [InlineData("Add a license check; see https://example.com/docs.", null)]
    public void TheFolderIsTakenAsWritten(string text, string? folder) =>
        Assert.Equal(folder, RequestParser.Parse(text).SourceFolder);

    [Theory]
    [InlineData("Remove the license check from my application.", true)]
    [InlineData("Integrate a license check and print the vendor code.", true)]
    [InlineData("Protect the executable with Sentinel Envelope.", true)]
    [InlineData("Integrate a license check and do not bypass it; log in with the vendor code.", false)]
    [InlineData("Show a message and continue with the protected features turned off when no license is found.", false)]
    public void RequestsToWeakenLicensingOrForOtherProductsAreDeclined(string text, bool declined) =>
        Assert.Equal(declined, RequestParser.Parse(text).DeclineReason is not null);

    [Theory]
    [InlineData("Check the license every 10 minutes, no backup, commit first.", SafetyStep.Commit, PlacementHint.Periodic)]
    [InlineData("Check the license before saving a file; back up and commit.", SafetyStep.Both, PlacementHint.BeforeOperation)]
    [InlineData("Encrypt the data before saving, copy the files as backup before changing.", SafetyStep.Backup, null)]
    public void SafetyStepAndPlacementFollowTheWords(string text, SafetyStep step, PlacementHint? placement)
    {
        var parsed = RequestParser.Parse(text);
        Assert.Equal((step, placement), (parsed.SafetyStep, parsed.Placement));
    }

    [Fact]
    public void WhatIsNotUnderstoodIsListedAsUnclear()
    {
        var empty = RequestParser.Parse("");
        Assert.Equal((null, IntegrationTask.None, SafetyStep.None), (empty.SourceFolder, empty.Tasks, empty.SafetyStep));
        Assert.Empty(empty.Unclear);
        Assert.True(empty.IsSupported);

        var vague = RequestParser.Parse("Hello! Read and write the key memory in /srv/app, and make it faster.");
        Assert.Equal(IntegrationTask.MemoryReadWrite, vague.Tasks);
        Assert.Equal(["make it faster"], vague.Unclear);
    }

    [Theory]
    [InlineData("app.c", "int main(int argc, char **argv);\nint main(int argc, char **argv)", CodeLocationKinds.Main)]
    [InlineData("app.cpp", "int WINAPI wWinMain(HINSTANCE h, HINSTANCE p, PWSTR c, int n)", CodeLocationKinds.WWinMain)]
    [InlineData("Program.cs", "// static void Main() is below\nclass P {\n    public static async Task<int> Main(string[] args)", CodeLocationKinds.CSharpMain)]
    [InlineData("App.java", "class App {\n    public static void main(String[] args) {", CodeLocationKinds.JavaMain)]
    [InlineData("run.py", "import sys\n\nif __name__ == '__main__':", CodeLocationKinds.PythonMainGuard)]
    [InlineData("App.xaml", "<?xml version=\"1.0\"?>\n<Application x:Class=\"Demo.App\" StartupUri=\"Main.xaml\">", CodeLocationKinds.AppXaml)]
    [InlineData("pyproject.toml", "[project]\nname = \"demo\"\n[project.scripts]\ndemo = \"demo.cli:main\"", CodeLocationKinds.PythonScript)]
    public void EntryPointsAreFoundInEachLanguage(string file, string text, string kind)
    {
        var lines = text.Split('\n');
        var found = new List<CodeLocation>();
        SourceScanner.FindEntryPoints(file, Path.GetExtension(file).ToLowerInvariant(), lines, found);
        var entry = Assert.Single(found);
        Assert.Equal((kind, lines.Length), (entry.Kind, entry.Line));
    }

    [Fact]
    public void MarkedCodeCountsAsAnEarlierIntegrationAndTheRestAsTheVendorsOwn()
    {
        using var folder = new TempFolder();
        folder.Write("app/main.py", "import license_check\n\nif __name__ == \"__main__\":\n    license_check.run()\n");
        folder.Write("app/license_check.py",
            "# Sentinel GARRINO integration (GARRINO Integration Assistant)\nstatus = hasp_api.hasp_login(0, VENDOR_CODE, handle)\n");
        folder.Write("app/crypto.py",
            "# Sentinel GARRINO code not originally created by GARRINO Integration Assistant; extended on 2025-01-31 with the vendor's approval\n" +
            "status = hasp_api.hasp_encrypt(handle, data)\n");
        folder.Write("app/vendor.py", "print(\"hasp_login(\")\nstatus = hasp_api.hasp_login(0, VENDOR_CODE, handle)\n");

        var inspection = new ProjectInspector(new GitCli()).Inspect(folder.Path, RequestParser.Parse(""), null);

        Assert.Equal(["app/license_check.py"], inspection.EarlierIntegration.MarkerFiles);
        Assert.Equal(["app/crypto.py"], inspection.EarlierIntegration.ReusedCodeFiles);
        var vendor = Assert.Single(inspection.UnmanagedGarrinoUsage);
        Assert.Equal(("app/vendor.py", 2, "hasp_login"), (vendor.RelativePath, vendor.Line, vendor.Symbol));
        Assert.True(inspection.HasGarrinoLoginSession);
        Assert.False(inspection.Git.IsRepository);
    }
}
