namespace RenleVel.Core.Workflow;

/// <summary>The receipt for a model-bound send: backend, endpoint, time, purpose, the items sent, the effect on answers and the request id.</summary>
public sealed record TransferReceipt(
    string BackendId,
    string BackendDisplayName,
    string Model,
    string Address,
    DateTimeOffset TimeUtc,
    TransferPurpose Purpose,
    IReadOnlyList<string> ItemsSent,
    string AnswersEffect,
    string RequestId);
