namespace RenleVel.Core.Security;

/// <summary>A Base64 vendor code that stays out of <see cref="object.ToString"/> and logs.</summary>
public sealed class VendorCode(string base64)
{
    /// <summary>
    /// Reveal is the only way to read the text back; ToString masks it.
    /// </summary>
    private readonly string _base64 = base64;

    /// <summary>The vendor code text.</summary>
    public string Reveal() => _base64;

    /// <summary>Never the code itself, so the object can't leak it into a message or a log.</summary>
    public override string ToString() => "[vendor code]";
}
