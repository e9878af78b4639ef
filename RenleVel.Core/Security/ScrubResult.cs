namespace RenleVel.Core.Security;

/// <summary>A text with vendor codes removed.</summary>
public sealed record ScrubResult(string Text);
