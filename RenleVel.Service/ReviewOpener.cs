/*
 * Opens a review URL and reports the outcome as a result instead of throwing: either through the
 * shell's default handler, or by running a configured command with the URL as its only argument.
 * Resolve chooses the opener in this order: an opener object set on the options, then a command
 * from the options, then the environment value, and finally the browser when none of these yields
 * an executable name.
 */
using System.Diagnostics;

namespace RenleVel.Service;

public interface IReviewOpener
{
    ReviewOpenResult Open(string url);
}

public sealed record ReviewOpenResult(bool Opened, string? Problem = null);

public sealed class BrowserReviewOpener : IReviewOpener
{
    public ReviewOpenResult Open(string url)
    {
        try
        {
            // The handle is disposed at once and nothing waits on the browser, so a null return
            // still counts as opened.
            using var opened = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return new ReviewOpenResult(true);
        }
        catch (Exception ex) when (ex is
            System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return new ReviewOpenResult(false, $"The default browser could not be started: { ex.Message.Trim() }");
        }
    }
}

public sealed class CommandReviewOpener : IReviewOpener
{
    private readonly string _command;

    public CommandReviewOpener(string command)
    {
        _command = command;
    }

    public ReviewOpenResult Open(string url)
    {
        try
        {
            var startInfo = new ProcessStartInfo(_command)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(_command))
                    ?? Environment.CurrentDirectory,
                ArgumentList = { url },
            };
            using var process = Process.Start(startInfo);
            // Here, unlike the browser path, a null process counts as a failure.
            return process is not null
                ? new ReviewOpenResult(true)
                : new ReviewOpenResult(false, "The review opener command did not start.");
        }
        catch (Exception ex) when (ex is
            System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException
            or IOException)
        {
            return new ReviewOpenResult(
                false,
                $"The review opener command could not be started: { ex.Message.Trim() }");
        }
    }
}

internal static class ReviewOpeners
{
    public const string EnvironmentVariable = "LDKA_REVIEW_OPENER";

    public static IReviewOpener Resolve(ServiceOptions options, string? environmentValue)
    {
        if (options.ReviewOpener is not null)
        {
            return options.ReviewOpener;
        }
        var command = EnvironmentValue.Clean(options.ReviewOpenerCommand) is { } configured
            ? configured
            : EnvironmentValue.Clean(environmentValue);
        // Surrounding quotes are stripped so a quoted path with spaces names the file itself.
        var executable = command?.Trim('"').Trim();
        return !string.IsNullOrEmpty(executable)
            ? new CommandReviewOpener(executable)
            : new BrowserReviewOpener();
    }
}
