using RenleVel.Core.Ai;
using RenleVel.Core.Building;
using RenleVel.Core.Garrino;
using RenleVel.Core.Inspection;
using RenleVel.Core.Logging;
using RenleVel.Core.Safety;
using RenleVel.Core.Security;
using RenleVel.Core.Settings;

namespace RenleVel.Core.Workflow;

/// <summary>What a host hands to <see cref="IntegrationWorkflow"/>: settings, AI backends, tools and clocks.</summary>
/// <param name="FreeSpaceOf">Free bytes of a folder's drive; null uses <see cref="BackupService.DefaultFreeSpace"/>.</param>
/// <param name="ProgressInterval">How often a long step reports progress; null means once a second.</param>
public sealed record WorkflowServices(
    AppSettings Settings,
    IAiProviderRegistry Registry,
    AiBackendSelection Selection,
    ModelPolicy Policy,
    Func<GarrinoInstallation> GarrinoLocator,
    ProjectInspector Inspector,
    IGitClient Git,
    BuildVerifier BuildVerifier,
    RollbackService Rollback,
    Func<SecretRedactor, SessionLog> SessionLogFactory,
    TimeProvider Clock,
    ICredentialStore Credentials,
    SecretRedactor? Redactor,
    Func<string, long?>? FreeSpaceOf,
    TimeSpan? ProgressInterval);
