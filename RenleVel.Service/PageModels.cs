/*
 * Two immutable positional records with value equality carry the data for a run's review and
 * status pages.
 */
namespace RenleVel.Service;

/// <summary>
/// Pairs one plan revision's summary, warnings, project changes and files with its run, plan and
/// token.
/// </summary>
internal sealed record ReviewPageModel(
    string RunId,
    string PlanId,
    string Token,
    string Folder,
    string Request,
    int Revision,
    string Kind,
    string Summary,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> ProjectChanges,
    string SafetyStep,
    string Verification,
    IReadOnlyList<ReviewFile> Files);

/// <summary>
/// Pending is nullable, so a status can carry no step kind.
/// </summary>
internal sealed record StatusPageModel(
    string RunId,
    string Folder,
    StepKind? Pending,
    string PendingPlanId,
    bool SafetyDone,
    bool FilesWritten,
    OutcomeInfo Outcome);
