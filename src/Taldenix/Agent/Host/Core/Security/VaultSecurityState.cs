using System.Collections.Immutable;

using Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Host.Core.Security;

/// <summary>
/// State of the vault security role.
/// </summary>
public enum VaultSecurityState
{
    /// <summary>No loaded provider page and no persisted or startup storage authentication.</summary>
    Disabled,

    /// <summary>Startup is waiting for authentication before a provider can prepare a page.</summary>
    Locked,

    /// <summary>Exactly one startup authentication is in progress.</summary>
    Authenticating,

    /// <summary>One provider page is replacing an enrollment without persisting storage authentication.</summary>
    Enrolling,

    /// <summary>Persisted storage is current and the active instance may accept ordinary work.</summary>
    Unlocked,

    /// <summary>One provider page is recovering its completed decryption-only enrollment.</summary>
    Disabling,

    /// <summary>No replacement page may start while deterministic closure completes.</summary>
    Closing,

    /// <summary>Storage is not encrypted; nothing has to be unlocked before it opens.</summary>
    Off,
}
