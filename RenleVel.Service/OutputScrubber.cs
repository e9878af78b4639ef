using RenleVel.Core.Security;

namespace RenleVel.Service;

/// <summary>
/// Scrubs text before it reaches a run summary or a report: known vendor
/// literal tokens become opaque placeholders, and currently-registered secret values are masked. The
/// <see cref="SecretRedactor"/> is mutable (a secret is registered once, discovered at run time), so
/// access is serialised; the scrubber's literal list is fixed at construction and is used read-only.
/// </summary>
internal sealed class OutputScrubber
{
    private readonly SecretRedactor _redactor;
    private readonly VendorCodeScrubber _scrubber;
    private readonly object _gate = new();

    public OutputScrubber(SecretRedactor redactor, VendorCodeScrubber scrubber)
    {
        _redactor = redactor;
        _scrubber = scrubber;
    }

    public void RegisterSecret(string secret)
    {
        lock (_gate) _redactor.Register(secret);
    }

    public string Scrub(string text)
    {
        // Null and empty both return "", so Scrub never returns null; ScrubOrNull is the variant
        // that keeps null.
        if (string.IsNullOrEmpty(text)) return "";
        lock (_gate)
        {
            // Redaction runs before the literal scrub and both run under the lock, so a secret
            // registered from another thread cannot change the redactor halfway through a scrub.
            var scrubbed = _scrubber.Scrub(_redactor.Redact(text));
            return scrubbed.Text;
        }
    }

    public string? ScrubOrNull(string? text) => text is null ? null : Scrub(text);

    public IReadOnlyList<string> Scrub(IEnumerable<string>? texts) =>
        texts is null ? Array.Empty<string>() : texts.Select(Scrub).ToList();
}
