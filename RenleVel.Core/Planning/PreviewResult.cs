namespace RenleVel.Core.Planning;

/// <summary>The outcome of building a change set's preview (the form shown before anything is
/// written, no files touched): one entry per edit whose preview could be built,
/// and the errors found along the way. Previews collected before a mistake are kept: a bad
/// block fails its own edit, not the rest of the set.</summary>
public sealed record PreviewResult(
    IReadOnlyList<FilePreview> Files,
    IReadOnlyList<string> Errors)
{
    /// <summary>True when every edit in the set has a preview.</summary>
    public bool IsValid => Errors.Count == 0;
}
