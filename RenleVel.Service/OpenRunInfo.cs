namespace RenleVel.Service;

/// <summary>A local run folder and its last recorded step, for the <c>renlevel:</c> protocol.</summary>
public sealed record OpenRunInfo(string RunId, string Folder, string? Step, bool FilesWritten, DateTimeOffset CreatedUtc);
