using System.Security.Cryptography;
using System.Text;

namespace RenleVel.Core.Settings;

/// <summary>
/// Keeps secrets in the settings file (<c>[backend] auth_token</c>), encrypted for the current Windows user (DPAPI).
/// <see cref="SetSecret"/> writes the whole file.
/// </summary>
/// <remarks>
/// The value in the file is the Base64 text of the DPAPI blob. The section is the backend id with <c>-</c> as <c>_</c>,
/// as for every other backend value; the section name is also the blob's additional entropy, so a value copied
/// under another backend does not decrypt. Off Windows the project compiles in the stand-in of stubs/ProtectedData.
/// </remarks>
public sealed class DpapiCredentialStore(AppSettings settings) : ICredentialStore
{
    /// <summary>
    /// Renaming this key leaves values already saved under the old name unread, and GetSecret then
    /// returns null for them.
    /// </summary>
    private const string Key = "auth_token";

    private readonly AppSettings _settings = settings;

    /// <exception cref="CryptographicException">The stored value can't be decrypted for this user.</exception>
    public string? GetSecret(string backendId)
    {
        string section = SectionOf(backendId);
        // Trimmed, so a blank or whitespace-only value counts as no secret and returns null
        // without calling DPAPI.
        string stored = _settings.Get(section, Key, "").Trim();
        if (stored.Length == 0)
        {
            return null;
        }

        byte[] blob;
        try
        {
            blob = Convert.FromBase64String(stored);
        }
        catch (FormatException)
        {
            // Text that is not Base64, such as a token typed into the file by hand, is reported
            // with the same exception type as a failed decryption.
            throw new CryptographicException($"The stored {Key} of [{section}] is not an encrypted value.");
        }
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, Entropy(section), DataProtectionScope.CurrentUser));
    }

    /// <summary>Encrypts and keeps <paramref name="secret"/>, or deletes the stored one when it is null or empty; then saves the settings file.</summary>
    public void SetSecret(string backendId, string? secret)
    {
        string section = SectionOf(backendId);
        if (string.IsNullOrEmpty(secret))
        {
            _settings.Remove(section, Key);
        }
        else
        {
            byte[] blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy(section), DataProtectionScope.CurrentUser);
            _settings.Set(section, Key, Convert.ToBase64String(blob));
        }
        // Saves after a removal as well, even when nothing was stored.
        _settings.Save();
    }

    /// <summary>
    /// "My-Backend " and "my_backend" both give the section "my_backend"; a null id gives an empty
    /// section name.
    /// </summary>
    private static string SectionOf(string backendId) => (backendId ?? "").Trim().Replace('-', '_').ToLowerInvariant();

    /// <summary>
    /// Protect and Unprotect must build identical entropy; changing this text makes every stored
    /// value undecryptable.
    /// </summary>
    private static byte[] Entropy(string section) => Encoding.UTF8.GetBytes("RenleVel auth_token [" + section + "]");
}
