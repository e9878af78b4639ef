namespace RenleVel.Core.Requests;

/// <summary>The GARRINO work a request asks for; several can be combined.</summary>
[Flags]
public enum IntegrationTask
{
    /// <summary>
    /// Values are powers of two so tasks combine with |.
    /// </summary>
    None = 0,
    LicenseCheck = 1,
    EncryptDecrypt = 2,
    MemoryReadWrite = 4,
}

/// <summary>Where the request says the check should go.</summary>
public enum PlacementHint
{
    /// <summary>
    /// When several are found, Periodic wins over BeforeOperation, which wins over Startup.
    /// </summary>
    Startup,
    Periodic,
    BeforeOperation,
}

/// <summary>The safety step a request asks for; <see cref="None"/> when it names none.</summary>
public enum SafetyStep
{
    None,
    Backup,
    Commit,
    /// <summary>
    /// Both backup and commit were asked for.
    /// </summary>
    Both,
}
