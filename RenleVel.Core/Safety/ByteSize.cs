using System.Globalization;

namespace RenleVel.Core.Safety;

/// <summary>Sizes for people.</summary>
public static class ByteSize
{
    private static readonly string[] Units = ["bytes", "KB", "MB", "GB", "TB"];

    /// <summary>"512 bytes", "1.5 KB", "20 MB" (1 KB = 1024 bytes).</summary>
    public static string Format(long bytes)
    {
        if (bytes < 1024)
            return bytes.ToString(CultureInfo.InvariantCulture) + (bytes == 1 ? " byte" : " bytes");
        double value = bytes;
        int unit = 0;
        // The loop stops at TB: 5 PB shows as "5120 TB".
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // One decimal below 10: 1536 gives "1.5 KB", 1024 gives "1 KB", 20 MB gives "20 MB".
        return value.ToString(value < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + Units[unit];
    }
}
