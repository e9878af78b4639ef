using RenleVel.Core.Ai;
using RenleVel.Core.Logging;
using RenleVel.Core.Planning;
using RenleVel.Core.Security;

namespace RenleVel.Core.Workflow;

/// <summary>
/// The plan shown on the review screen for the user's approval (PlanView).
/// </summary>
public sealed record PlanView
{
    /// <summary>The assessment of the request (its kind).</summary>
    public PlanKind Kind { get; init; }

    /// <summary>A summary of the work to be done.</summary>
    public string Summary { get; init; } = "";

    /// <summary>The preview of each file's backup or addition.</summary>
    public IReadOnlyList<FilePreview> Files { get; init; } = Array.Empty<FilePreview>();

    /// <summary>A summary of the changes to the project's configuration.</summary>
    public IReadOnlyList<string> ProjectChanges { get; init; } = Array.Empty<string>();

    /// <summary>The reference documents (official documentation pages).</summary>
    public IReadOnlyList<string> Citations { get; init; } = Array.Empty<string>();

    /// <summary>What to check afterwards.</summary>
    public string Verification { get; init; } = "";

    /// <summary>The safety step for when something fails.</summary>
    public string SafetyStep { get; init; } = "";

    /// <summary>Warnings (a possible boundary violation, for example).</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>The plan's revision number (1 for the first draft).</summary>
    public int Revision { get; init; } = 1;

    /// <summary>How many repairs followed the draft's validation. 0 means it was accepted as it was.</summary>
    public int RepairAttempt { get; init; }

    /// <summary>When a change request made the plan again: what changed since the last revision, one line each, for people.</summary>
    public IReadOnlyList<string> ChangedSinceLast { get; init; } = Array.Empty<string>();

    /// <summary>One sentence that sums up what this work actually does.</summary>
    public string EffectSentence { get; init; } = "";
}

/// <summary>The user's decision on the plan (approve, reject, or request changes).</summary>
public sealed record PlanDecision(PlanDecisionKind Kind, string? Text = null)
{
    /// <summary>
    /// Shared instances. Record equality is by value, so a new
    /// PlanDecision(PlanDecisionKind.Approve) also equals Approve.
    /// </summary>
    public static PlanDecision Approve { get; } = new(PlanDecisionKind.Approve);
    public static PlanDecision Reject { get; } = new(PlanDecisionKind.Reject);

    /// <summary>
    /// Only a change request carries the user's text. Approve and Reject leave it null.
    /// </summary>
    public static PlanDecision RequestChanges(string text) => new(PlanDecisionKind.RequestChanges, text);
}

/// <summary>Another backend that can be chosen instead of the one that failed.</summary>
public sealed record BackendAlternative(
    string Id,
    string DisplayName,
    string Model,
    bool Usable,
    string Reason);

/// <summary>What the user is shown of a backend error.</summary>
public sealed record BackendErrorInfo(
    string BackendId,
    string DisplayName,
    AiErrorKind Kind,
    string Message,
    bool IsLimit,
    IReadOnlyList<BackendAlternative> Alternatives)
{
    /// <summary>The model of the current backend that failed (empty if none).</summary>
    public string Model { get; init; } = "";

    /// <summary>True when another model than the current one can be chosen on this error screen.</summary>
    public bool CanChangeModel { get; init; }

    /// <summary>The models other than the current one (only with CanChangeModel).</summary>
    public IReadOnlyList<string> OtherModels { get; init; } = Array.Empty<string>();
}

/// <summary>The choice after a backend failure, apart from the decision on the plan: switch backend, change model, retry, or cancel.</summary>
public sealed record BackendErrorChoice(BackendErrorChoiceKind Kind, string? BackendId = null, string? Model = null)
{
    public static BackendErrorChoice Retry { get; } = new(BackendErrorChoiceKind.Retry);
    public static BackendErrorChoice Cancel { get; } = new(BackendErrorChoiceKind.Cancel);

    /// <summary>
    /// Switch fills only BackendId. ChangeModel uses a named argument, so only Model is set and
    /// BackendId stays null.
    /// </summary>
    public static BackendErrorChoice Switch(string backendId) => new(BackendErrorChoiceKind.Switch, backendId);
    public static BackendErrorChoice ChangeModel(string model) => new(BackendErrorChoiceKind.ChangeModel, Model: model);
}

internal sealed class SessionContext
{
    /// <summary>
    /// References are stored as given, with no null checks. Every holder of this context shares the
    /// same log, redactor and scrubber.
    /// </summary>
    public SessionContext(SessionLog log, SecretRedactor redactor, VendorCodeScrubber scrubber)
    {
        Log = log;
        Redactor = redactor;
        Scrubber = scrubber;
    }

    public SessionLog Log { get; }
    public SecretRedactor Redactor { get; }
    public VendorCodeScrubber Scrubber { get; }
}
