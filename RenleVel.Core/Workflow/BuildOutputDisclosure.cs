namespace RenleVel.Core.Workflow;

/// <summary>Payload describing a model-proposed output package: its text, the backend/model/address that produced it, the file paths and the repair attempt number.</summary>
public sealed record BuildOutputDisclosure(
    string Text,
    string BackendId,
    string BackendDisplayName,
    string Model,
    string BackendAddress,
    IReadOnlyList<string> Files,
    int RepairAttempt);
