namespace RenleVel.Core.Garrino;

/// <summary>The GARRINO run-time's install record (<c>ClientInstallDir</c>, <c>InstallVersion</c>).</summary>
public interface IGarrinoRegistry
{
    /// <summary>The install folder, or null when not recorded.</summary>
    string? GetClientInstallDir();

    /// <summary>The installed version, or null when not recorded.</summary>
    string? GetInstallVersion();
}
