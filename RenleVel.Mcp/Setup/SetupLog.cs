namespace RenleVel.Mcp.Setup;

/// <summary>The writing part of the helper's outcome log.</summary>
internal sealed partial class SetupLog
{
    /// <summary>
    /// Appends one line, <c>time level message</c>, with token-shaped text scrubbed. A log that cannot be written
    /// never fails the command it reports on.
    /// </summary>
    private void Write(string level, string message)
    {
        // Line endings in the message become spaces, so one call always adds exactly one line,
        // even for multi-line text.
        string line = $"{_clock():yyyy-MM-dd HH:mm:ss zzz} {level} {Scrub(message).ReplaceLineEndings(" ")}{Environment.NewLine}";
        lock (Gate)
        {
            try
            {
                // GetFullPath gives a bare file name a folder too; CreateDirectory does nothing
                // when the folder already exists.
                string? folder = Path.GetDirectoryName(Path.GetFullPath(_file));
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                File.AppendAllText(_file, line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The outcome was already told on the console.
            }
        }
    }
}
