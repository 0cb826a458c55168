namespace Taldenix.Common.Git;

/// <summary>
/// Names how much identity interpretation the operation layer gave a remote spelling.
/// </summary>
public enum GitRemoteIdentityStatus
{
    /// <summary>A remote spelling was parsed into a transport identity.</summary>
    Parsed,

    /// <summary>A remote spelling requires a persisted association to interpret.</summary>
    RequiresAssociation,
}

/// <summary>
/// Names the remote transport evidence claimed by an observation.
/// </summary>
public enum GitRemoteTransport
{
    /// <summary>HTTPS transport.</summary>
    Https,

    /// <summary>HTTP transport.</summary>
    Http,

    /// <summary>SSH URL transport.</summary>
    Ssh,

    /// <summary>SCP-style transport.</summary>
    Scp,

    /// <summary>Local file transport.</summary>
    File,

    /// <summary>A transport spelling the operation layer could not classify.</summary>
    Unrecognized,
}

/// <summary>
/// Names the bounded result classes of remote metadata observation.
/// </summary>
public enum GitRemoteReadOutcome
{
    /// <summary>The remote read completed normally.</summary>
    Confirmed,

    /// <summary>The remote read completed unsuccessfully.</summary>
    Failed,

    /// <summary>The remote read timed out.</summary>
    TimedOut,
}
