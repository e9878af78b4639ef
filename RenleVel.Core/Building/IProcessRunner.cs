using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace RenleVel.Core.Building;

/// <summary>Result of one launched step. stdout/stderr were drained concurrently.</summary>
public sealed record ProcessResult(int ExitCode, string StdOut, string StdErr, bool TimedOut, TimeSpan Duration, string CommandLine, bool Cancelled = false);

/// <summary>
/// Launches processes with no shell string: ProcessStartInfo.FileName +
/// ArgumentList, UseShellExecute = false. Arguments arrive as tokens; they
/// are joined into a command line only for logs.
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    public ProcessResult Run(string exe, IReadOnlyList<string> args, string? workingDirectory,
        TimeSpan timeout, IReadOnlyDictionary<string, string>? env = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exe);
        ArgumentNullException.ThrowIfNull(args);

        // The command line is built before the start attempt so that even a failed start can
        // report what was tried.
        string commandLine = FormatCommandLine(exe, args);
        var StartInfo = new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each token to the child as it is, so callers never quote or escape
        // anything themselves.
        foreach (string arg in args) StartInfo.ArgumentList.Add(arg);
        if (env != null)
            foreach ((string k, string v) in env) StartInfo.Environment[k] = v;

        var stopwatch = Stopwatch.StartNew();
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();

        using var process = new Process { StartInfo = StartInfo };
        // A null Data marks the end of the stream and is not recorded as an empty line.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (stdout) stdout.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };

        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException or DirectoryNotFoundException)
        {
            // File / directory missing or not executable — reported as exit -1 rather than a crash.
            return new ProcessResult(-1, "", $"The program could not be started: {ex.Message}", false, stopwatch.Elapsed, commandLine);
        }
        // Standard input is closed immediately so a child waiting for input does not block.
        try { process.StandardInput.Close(); }
        catch (IOException) { /* pipe already closed */ }
        // Async reading can only begin after Start, and it must begin before any wait so a full
        // pipe cannot stall the child.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The token is observed by polling while waiting.
        bool cancelled = false, timedOut = false;
        // A zero or negative timeout becomes a 0 ms wait, so a child still running is killed at
        // once. The value is clamped because the wait takes an int of milliseconds.
        int waitMs = timeout <= TimeSpan.Zero ? 0 : (int)Math.Min(int.MaxValue, timeout.TotalMilliseconds);
        if (!WaitForExit(process, waitMs, ct, out bool cancelledFlag))
        {
            cancelled = cancelledFlag;
            // A run is either cancelled or timed out, never both.
            timedOut = !cancelled;
            try { process.Kill(entireProcessTree: true); }   // children included
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { /* already exited */ }
            // This wait is bounded so a child that survives Kill cannot hang the caller. The
            // output handlers may still be running afterwards, which is why the builders are read
            // under their locks.
            process.WaitForExit(10000);
        }
        else { process.WaitForExit(); } // drain async readers

        int exitCode;
        // A killed or cancelled run always reports -1, whatever the child's real exit code was.
        try { exitCode = timedOut || cancelled ? -1 : process.ExitCode; }
        catch (InvalidOperationException) { exitCode = -1; }
        stopwatch.Stop();
        string stdoutText, stderrText;
        lock (stdout) { stdoutText = stdout.ToString(); }
        lock (stderr) { stderrText = stderr.ToString(); }
        return new ProcessResult(exitCode, stdoutText, stderrText, timedOut, stopwatch.Elapsed, commandLine, cancelled);
    }

    /// <summary>
    /// Waits up to <paramref name="milliseconds"/>. Returns false on timeout
    /// (sets <paramref name="cancelled"/> when the token fired instead).
    /// </summary>
    private static bool WaitForExit(Process process, int milliseconds, CancellationToken ct, out bool cancelled)
    {
        cancelled = false;
        // With a token that can never fire, one blocking wait is enough.
        if (!ct.CanBeCanceled) return process.WaitForExit(milliseconds);
        var elapsed = Stopwatch.StartNew();
        while (true)
        {
            if (ct.IsCancellationRequested) { cancelled = true; return false; }
            long remaining = milliseconds - elapsed.ElapsedMilliseconds;
            // At the deadline, a child that exited in the last slice still counts as finished.
            if (remaining <= 0) return process.HasExited;
            // Short slices mean cancellation is noticed within about 100 ms.
            if (process.WaitForExit((int)Math.Min(remaining, 100))) return true;
        }
    }

    /// <summary>
    /// Joins an argv into one display string (logs only). Quotes a token
    /// when it is empty or contains whitespace or a quote.
    /// </summary>
    public static string FormatCommandLine(string exe, IReadOnlyList<string> args)
    {
        // For example, a b becomes "a b", say "hi" becomes "say \"hi\"", and an empty token
        // becomes "".
        static string Quote(string value)
            => value.Length > 0 && value.IndexOfAny([' ', '\t', '"']) < 0
                ? value
                : "\"" + value.Replace("\"", "\\\"") + "\"";
        return string.Join(" ", new[] { Quote(exe) }.Concat(args.Select(Quote)));
    }
}

/// <summary>Starts a program and waits for it; see <see cref="ProcessRunner"/>.</summary>
public interface IProcessRunner
{
    ProcessResult Run(string exe, IReadOnlyList<string> args, string? workingDirectory,
        TimeSpan timeout, IReadOnlyDictionary<string, string>? env = null, CancellationToken ct = default);
}
