namespace RenleVel.Core.Workflow;

/// <summary>One piece of Sentinel GARRINO reference material for a prompt.</summary>
/// <param name="Citation">The path relative to the installation.</param>
/// <param name="Kind">"sample", or the kind of documentation page.</param>
public sealed record GarrinoReference(string Citation, string Kind, string Text);
