namespace RenleVel.Core.Planning;

/// <summary>A path of a change set that may not be written.</summary>
/// <param name="Path">The path as given; "(empty path)" for an empty one, "(source folder)" for the folder itself.</param>
public sealed record PathProblem(string Path, string Message)
{
    /// <summary>
    /// Example: "(empty path): the path is empty". Validate returns messages in this form.
    /// </summary>
    public override string ToString() => Path + ": " + Message;
}
