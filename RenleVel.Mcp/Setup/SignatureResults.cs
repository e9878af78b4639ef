namespace RenleVel.Mcp.Setup;

/// <summary>
/// What the Authenticode check found: whether the file is signed and trusted,
/// and for whom.
/// </summary>
internal sealed record SignatureResult(SignatureKind Kind, string? Publisher, uint WinTrustCode);

/// <summary>
/// The verdict of the signature policy: a status and the message to show.
/// </summary>
internal sealed record SignaturePolicyResult(CheckStatus Status, string Message);
