using System.Security;
using Microsoft.Win32;

namespace RenleVel.Core.Garrino;

/// <summary>
/// Reads HKLM (32-bit view) <c>SOFTWARE\Aladdin Knowledge Systems\HASP SRM Install</c>.
/// A missing key, value or permission, or no registry at all (not Windows), gives null.
/// </summary>
public sealed class WindowsGarrinoRegistry : IGarrinoRegistry
{
    private const string KeyPath = @"SOFTWARE\Aladdin Knowledge Systems\HASP SRM Install";

    public string? GetClientInstallDir() => Read("ClientInstallDir");

    public string? GetInstallVersion() => Read("InstallVersion");

    private static string? Read(string name)
    {
        // Off Windows there is no registry: Sentinel GARRINO is "not installed" there.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = root.OpenSubKey(KeyPath);
            return key?.GetValue(name)?.ToString();
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
