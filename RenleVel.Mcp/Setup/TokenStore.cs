using System.Security.Cryptography;
using System.Text;
using RenleVel.Core.Planning;

namespace RenleVel.Mcp.Setup;

/// <summary>What reading the stored token gave.</summary>
/// <param name="Token">The token, or <see langword="null"/> when nothing usable is stored.</param>
/// <param name="Reason">Why there is no token, in words for the user; empty when there is one.</param>
internal sealed record TokenLoad(string? Token, string Reason);

/// <summary>
/// Keeps the catalog token in one file (<c>token.bin</c>), encrypted for the current Windows user (DPAPI), so
/// another user or another machine cannot read it back. Off Windows the project compiles in the stand-in of
/// stubs/ProtectedData.
/// </summary>
internal sealed class TokenStore
{
    private const string StoreAgain = "Store it again: garrino-setup auth set";

    // Binds the blob to this use: DPAPI data written for anything else does not decrypt as a token.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GARRINO Plugin catalog token");

    private readonly string _file;

    public TokenStore(string file)
    {
        _file = file;
    }

    /// <summary>Whether a token file is there, readable or not.</summary>
    public bool Exists => File.Exists(_file);

    /// <summary>Encrypts and writes the token, whole or not at all (written beside the file, then moved into place).</summary>
    public void Save(string token)
    {
        // Load decodes with the same UTF-8 encoding and the same entropy. Changing either one here
        // makes every file already stored fail to decrypt.
        byte[] blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser);
        // The full path is taken first, so a bare file name still yields the folder it resolves
        // to.
        string? folder = Path.GetDirectoryName(Path.GetFullPath(_file));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        PathSafety.WriteAtomic(_file, blob, replace: true);
    }

    /// <summary>Reads the token back. Never throws: a missing, damaged or foreign file gives a reason instead.</summary>
    public TokenLoad Load()
    {
        byte[] blob;
        try
        {
            if (!File.Exists(_file))
            {
                return new TokenLoad(null, "no token is stored. Run: garrino-setup auth set");
            }

            blob = File.ReadAllBytes(_file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new TokenLoad(null, $"the token file could not be read ({e.GetType().Name}).");
        }

        string text;
        try
        {
            // A file written by another Windows user, on another machine or with other entropy
            // fails here and gives a reason. It does not throw to the caller.
            text = Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return new TokenLoad(null, "the stored token cannot be decrypted for this user. " + StoreAgain);
        }

        // The decrypted text passes the same check as a pasted token, so text that decrypts but is
        // damaged still gives a reason.
        return TokenFormat.TryNormalize(text, out string token)
            ? new TokenLoad(token, "")
            : new TokenLoad(null, "the stored token is not a valid token. " + StoreAgain);
    }

    /// <summary>Deletes the token file; nothing happens when there is none.</summary>
    public void Delete()
    {
        if (File.Exists(_file))
        {
            File.Delete(_file);
        }
    }
}
