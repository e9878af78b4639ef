using System.Diagnostics.CodeAnalysis;
using RenleVel.Core.Ai;
using RenleVel.Core.Building;
using RenleVel.Core.Garrino;
using RenleVel.Core.Inspection;
using RenleVel.Core.Logging;
using RenleVel.Core.Safety;
using RenleVel.Core.Security;
using RenleVel.Core.Settings;
using RenleVel.Core.Workflow;

namespace RenleVel.App.Services;

/// <summary>
/// What the window works with: the settings file, the stored keys, the model policy beside the
/// application, the AI backends, the Sentinel GARRINO install and the workflow built on them.
/// </summary>
public sealed class AppServices
{
    /// <summary>
    /// One runner is shared by git, the tool locator and the build verifier.
    /// </summary>
    private readonly ProcessRunner _runner = new();
    private readonly GitCli _git;

    public AppServices()
    {
        Settings = AppSettings.Load();
        // The order follows the dependencies: the credentials read the settings, the registry
        // needs settings, credentials and policy, the selection needs the registry.
        Credentials = new DpapiCredentialStore(Settings);
        Policy = ModelPolicy.Load();
        Registry = new AiProviderRegistry(Settings, Credentials, Policy);
        Selection = new AiBackendSelection(Registry, Settings, Policy);
        _git = new GitCli(_runner);
        // Sets Garrino and Workflow; the MemberNotNull attribute lets the compiler accept the
        // constructor leaving them to this call.
        Relocate();
    }

    /// <summary>The settings file; every service reads it when it needs a value, so a saved change counts at once.</summary>
    public AppSettings Settings { get; }

    /// <summary>The keys of the AI backends, encrypted for the Windows user.</summary>
    public ICredentialStore Credentials { get; }

    /// <summary>model-policy.json beside the application.</summary>
    public ModelPolicy Policy { get; }

    public AiProviderRegistry Registry { get; }

    /// <summary>Which backend and model a request goes to.</summary>
    public AiBackendSelection Selection { get; }

    /// <summary>git, for the folder selector's question whether a commit is possible.</summary>
    public IGitClient Git => _git;

    /// <summary>The Sentinel GARRINO install, as found when <see cref="Relocate"/> last looked.</summary>
    public GarrinoInstallation Garrino { get; private set; }

    /// <summary>The workflow built around <see cref="Garrino"/>.</summary>
    public IntegrationWorkflow Workflow { get; private set; }

    /// <summary>Looks for the Sentinel GARRINO install again (the settings may name another folder) and
    /// builds the workflow around it. Called before each run and after the settings were saved.</summary>
    [MemberNotNull(nameof(Garrino), nameof(Workflow))]
    public void Relocate()
    {
        // The verifier is built with the root of this lookup, so a moved install needs the whole
        // chain rebuilt, not only Garrino.
        Garrino = GarrinoLocator.Locate(Settings);
        var redactor = new SecretRedactor();
        var verifier = new BuildVerifier(_runner, new ToolLocator(Settings, _runner), redactor, Garrino.Root);
        // The workflow also gets a locator delegate, so it can look for the install again on its
        // own.
        var services = new WorkflowServices(Settings, Registry, Selection, Policy, () => GarrinoLocator.Locate(Settings),
            new ProjectInspector(_git), _git, verifier, new RollbackService(_git),
            r => SessionLog.Create(Settings, r), TimeProvider.System, Credentials, redactor, null, null);
        Workflow = new IntegrationWorkflow(services);
    }
}
