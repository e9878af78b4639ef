using System.Text;

namespace RenleVel.Core.Planning;

/// <summary>A file's text with its encoding and BOM, so it can be written back the same way.</summary>
public sealed class DecodedText
{
    /// <summary>
    /// Set only by TryDecode.
    /// </summary>
    public string Text { get; private init; } = "";

    /// <summary>The encoding the bytes were read with, writing the BOM they had (or none).</summary>
    private Encoding Encoding { get; init; } = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>The text of UTF-8 or UTF-16 bytes, or null when they are neither.</summary>
    /// <remarks>UTF-16 is recognised by its BOM (little or big endian), UTF-8 with or without one. Bytes that are
    /// not valid in the encoding, or that hold NUL characters (a binary file, or UTF-32), are not text. The line
    /// endings stay as they are.</remarks>
    public static DecodedText? TryDecode(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        Encoding encoding = bytes switch
        {
            [0xEF, 0xBB, 0xBF, ..] => new UTF8Encoding(encoderShouldEmitUTF8Identifier: true),
            [0xFF, 0xFE, ..] => new UnicodeEncoding(bigEndian: false, byteOrderMark: true),
            [0xFE, 0xFF, ..] => new UnicodeEncoding(bigEndian: true, byteOrderMark: true),
            _ => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
        };
        // The preamble is 3 bytes for UTF-8 with BOM, 2 for UTF-16, and 0 for UTF-8 without BOM,
        // whose encoder emits no identifier. The BOM is therefore never part of Text.
        int preamble = encoding.GetPreamble().Length;

        // Read strictly: a byte that does not belong to the encoding makes the file "not text" rather than a '?'.
        var strict = (Encoding)encoding.Clone();
        // The clone gets the strict fallback, and the stored Encoding keeps its defaults for
        // Encode.
        strict.DecoderFallback = DecoderFallback.ExceptionFallback;
        string text;
        try
        {
            text = strict.GetString(bytes, preamble, bytes.Length - preamble);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
        // An empty byte array gives empty text as UTF-8 without BOM, not null.
        return text.Contains('\0') ? null : new DecodedText { Text = text, Encoding = encoding };
    }

    /// <summary><paramref name="text"/> in the original encoding, with the original BOM.</summary>
    public byte[] Encode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The BOM is written back only when the original bytes had one.
        return [.. Encoding.GetPreamble(), .. Encoding.GetBytes(text)];
    }
}
