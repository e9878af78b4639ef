using RenleVel.Core.Planning;

namespace RenleVel.Core.Garrino.Kit;

/// <summary>Adds the hasp-srm-api dependency (system scope) and, when asked, an extra source folder to a pom.xml.</summary>
/// <remarks>
/// The dependency goes into the project's own <c>dependencies</c> (not into <c>dependencyManagement</c> or a
/// profile); the source folder is added by an execution of build-helper-maven-plugin 3.6.0 in <c>build/plugins</c>.
/// Missing parent elements are added; the rest of the file stays as it is.
/// </remarks>
internal static class PomEditor
{
    private const string ArtifactId = "hasp-srm-api";
    private const string HelperPlugin = "build-helper-maven-plugin";

    public static bool TryEdit(string text, string jarPath, out IReadOnlyList<SearchReplace> blocks, out string? error,
        string? extraSourceFolder = null)
    {
        blocks = [];
        var project = XmlTag.ParseRoot(text, "project", out error);
        if (project is null)
        {
            return false;
        }

        var patcher = new TextPatcher(text);
        var nl = patcher.NewLine;
        var u = patcher.IndentUnit();

        var dependencies = project.Child("dependencies");
        var present = dependencies?.Children.Any(d => d.Name == "dependency" && d.Child("artifactId")?.Value(text) == ArtifactId) == true;
        if (!present)
        {
            string[] dependency =
            [
                "<dependency>",
                u + "<groupId>com.thales.sentinel</groupId>",
                u + "<artifactId>" + ArtifactId + "</artifactId>",
                u + "<version>10.4</version>",
                u + "<scope>system</scope>",
                u + "<systemPath>" + Escape(jarPath) + "</systemPath>",
                "</dependency>",
            ];
            if (dependencies is not null)
            {
                dependencies.AddChildren(patcher, dependency, nl, u);
            }
            else
            {
                project.AddChildren(patcher, Wrap("dependencies", dependency, u), nl, u);
            }
        }

        if (extraSourceFolder is not null && !HasSource(project, text, extraSourceFolder))
        {
            string[] execution =
            [
                "<execution>",
                u + "<id>add-garrino-vendor-code</id>",
                u + "<phase>generate-sources</phase>",
                .. Indent(u, Wrap("goals", ["<goal>add-source</goal>"], u)),
                .. Indent(u, Wrap("configuration", Wrap("sources", ["<source>" + Escape(extraSourceFolder) + "</source>"], u), u)),
                "</execution>",
            ];
            var build = project.Child("build");
            var plugins = build?.Child("plugins");
            var helper = plugins?.Children.FirstOrDefault(p => p.Name == "plugin" && p.Child("artifactId")?.Value(text) == HelperPlugin);
            string[] plugin =
            [
                "<plugin>",
                u + "<groupId>org.codehaus.mojo</groupId>",
                u + "<artifactId>" + HelperPlugin + "</artifactId>",
                u + "<version>3.6.0</version>",
                .. Indent(u, Wrap("executions", execution, u)),
                "</plugin>",
            ];

            if (helper?.Child("executions") is { } executions)
            {
                executions.AddChildren(patcher, execution, nl, u);
            }
            else if (helper is not null)
            {
                helper.AddChildren(patcher, Wrap("executions", execution, u), nl, u);
            }
            else if (plugins is not null)
            {
                plugins.AddChildren(patcher, plugin, nl, u);
            }
            else if (build is not null)
            {
                build.AddChildren(patcher, Wrap("plugins", plugin, u), nl, u);
            }
            else
            {
                project.AddChildren(patcher, Wrap("build", Wrap("plugins", plugin, u), u), nl, u);
            }
        }

        return patcher.TryBuild(out blocks, out error);
    }

    /// <summary>A build-helper execution of the project already adds the folder.</summary>
    private static bool HasSource(XmlTag project, string text, string folder)
    {
        var helpers = project.Child("build")?.Child("plugins")?.Children
            .Where(p => p.Name == "plugin" && p.Child("artifactId")?.Value(text) == HelperPlugin) ?? [];
        return helpers.SelectMany(p => p.Child("executions")?.Children ?? [])
            .SelectMany(e => e.Child("configuration")?.Child("sources")?.Children ?? [])
            .Any(s => s.Name == "source" && Folder(s.Value(text)) == Folder(folder));
    }

    private static string Folder(string path)
    {
        var p = path.Trim().Replace('\\', '/').TrimEnd('/');
        foreach (var prefix in new[] { "${project.basedir}/", "${basedir}/", "./" })
        {
            if (p.StartsWith(prefix, StringComparison.Ordinal))
            {
                p = p[prefix.Length..];
            }
        }

        return p;
    }

    private static string[] Wrap(string name, IEnumerable<string> lines, string unit)
        => ["<" + name + ">", .. Indent(unit, lines), "</" + name + ">"];

    private static IEnumerable<string> Indent(string unit, IEnumerable<string> lines) => lines.Select(l => unit + l);

    private static string Escape(string value) => System.Security.SecurityElement.Escape(value);
}
