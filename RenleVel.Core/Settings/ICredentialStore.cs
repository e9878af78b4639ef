namespace RenleVel.Core.Settings;

/// <summary>Secrets (API keys) per AI backend.</summary>
public interface ICredentialStore
{
    /// <summary>The secret of <paramref name="backendId"/>, or null when none is kept.</summary>
    string? GetSecret(string backendId);

    /// <summary>Keeps <paramref name="secret"/>; null deletes it.</summary>
    void SetSecret(string backendId, string? secret);
}
