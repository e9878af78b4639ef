namespace RenleVel.Mcp.Setup;

/// <summary>The record of what one installation put in.</summary>
internal interface ISentinelRegistry
{
    /// <summary>The recorded installation.</summary>
    SentinelInstall Read();
}

/// <summary>The outcome of one setup check.</summary>
internal enum CheckStatus
{
    Ok,
    Warn,
    Fail,
}

/// <summary>How a probe of one outgoing address ended.</summary>
internal enum ProbeKind
{
    /// <summary>
    /// Ok is HTTP 200 only, Refused is 401 or 403, Redirect is any 3xx, and HttpError is every
    /// other status.
    /// </summary>
    Ok,
    Refused,
    Redirect,
    HttpError,
    Timeout,
    Network,
    Tls,
}

/// <summary>The state of a file's signature.</summary>
internal enum SignatureKind
{
    Valid,
    Unsigned,
    Invalid,
    WrongPublisher,
    Missing,
}

internal enum SynapseChange
{
    Add,
    Same,
    Conflict,
}

internal enum SynapseSourceStatus
{
    Found,
    NoFile,
    NotPresent,
    Incomplete,
    Unreadable,
}

internal enum SynapseTarget
{
    ClaudeCode,
    App,
}
