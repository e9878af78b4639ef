namespace RenleVel.Core.Security;

/// <summary>Masks every registered secret (API keys, the vendor code) in a text.</summary>
/// <remarks>Safe to share between threads: a run registers secrets while its front end redacts.</remarks>
public sealed class SecretRedactor
{
    /// <summary>What a secret is replaced with.</summary>
    internal const string Mask = "[redacted]";

    private readonly object _gate = new();
    private readonly List<string> _secrets = [];

    /// <summary>Adds a value to mask; null, empty or blank is ignored.</summary>
    public void Register(string? secret)
    {
        if (string.IsNullOrWhiteSpace(secret))
        {
            return;
        }
        lock (_gate)
        {
            // Duplicates are found by ordinal comparison, so texts that differ only in case are
            // two secrets.
            if (!_secrets.Contains(secret, StringComparer.Ordinal))
            {
                _secrets.Add(secret);
                // The longest first, so a secret that contains another is masked whole.
                _secrets.Sort((a, b) => b.Length.CompareTo(a.Length));
            }
        }
    }

    /// <summary><paramref name="text"/> with every registered secret replaced by a mask.</summary>
    public string Redact(string text)
    {
        // Null and empty come back as they are.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        lock (_gate)
        {
            // Replacing under the lock keeps Register from sorting the list in the middle of the
            // loop.
            foreach (string secret in _secrets)
            {
                text = text.Replace(secret, Mask, StringComparison.Ordinal);
            }
        }
        return text;
    }
}
