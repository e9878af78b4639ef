namespace RenleVel.Core.Planning;

/// <summary>What a <see cref="FileEdit"/> does to its file.</summary>
public enum EditAction
{
    /// <summary>
    /// Modify applies Blocks; Create writes NewContent.
    /// </summary>
    Modify,
    Create,
    /// <summary>Copies a file from the GARRINO installation.</summary>
    CopyFile,
}

/// <summary>Who proposed a <see cref="FileEdit"/>.</summary>
public enum EditOrigin
{
    /// <summary>The AI model.</summary>
    Ai,
    /// <summary>The integration kit.</summary>
    Kit,
}
