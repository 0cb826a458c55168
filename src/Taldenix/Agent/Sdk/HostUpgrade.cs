namespace Taldenix.Agent.Sdk;

/// <summary>The authenticated request to drain this host and install a candidate build.</summary>
public sealed record HostUpgradeRequest(string CandidatePath);

/// <summary>Phase-specific host-upgrade receipt values carried over the control boundary.</summary>
public sealed record HostUpgradeReceipt(
    Guid Id,
    string State,
    string Message,
    string Version,
    string Build);

/// <summary>The product-stable, non-secret reasons for upgrade refusal or failure.</summary>
public sealed record HostUpgradeError(
    HostUpgradeErrorKind Kind,
    string Message)
{
    /// <summary>The message for a session that is not open.</summary>
    public const string SessionNotOpen = "The session is not open.";

    /// <summary>Creates the protocol error for a product-stable refusal.</summary>
    public static HostUpgradeError For(HostUpgradeErrorKind kind)
    {
        // Each kind maps to one fixed message, so callers get the same text for the same refusal
        // and it never carries request details.
        var message = kind switch
                      {
                          HostUpgradeErrorKind.InvalidRequest       => "The host upgrade request is invalid.",
                          HostUpgradeErrorKind.Forbidden            => "This caller cannot perform the requested operation.",
                          HostUpgradeErrorKind.UpgradePending       => "A host upgrade or core replacement already owns the upgrade slot.",
                          HostUpgradeErrorKind.UpgradeNotApproved   => "The host installation was not approved.",
                          HostUpgradeErrorKind.UpgradeWrongOwner    => "Only an active top-level session can request a host installation.",
                          HostUpgradeErrorKind.InvalidHostCandidate => "The host candidate does not match the required identity, signature or build.",
                          HostUpgradeErrorKind.HostDrainUnconfirmed => "Work completion is unconfirmed; the current host remains running.",
                          HostUpgradeErrorKind.UpgradeFailed        => "The host upgrade failed; inspect its recorded phase before retrying.",
                          HostUpgradeErrorKind.HostNotInstalled     => "Only the installed app can install a host build.",
                          HostUpgradeErrorKind.StateUnavailable     => "Host upgrade state cannot be verified; nothing was changed.",
                          HostUpgradeErrorKind.PlatformUnavailable  => "This operation is not available on this operating system.",
                          _                                         => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The kind is not a host upgrade error."),
                      };

        // Any kind outside the listed cases throws ArgumentOutOfRangeException instead of
        // producing an error with an empty message, including an undefined value cast to the enum.
        return new(kind, message);
    }
}

/// <summary>A public upgrade failure that client-sdk can project without parsing text.</summary>
public sealed class HostUpgradeException(HostUpgradeError error, Exception? inner = null) : Exception(
    error.Message, inner)
{
    /// <summary>Gets the structured, non-secret failure.</summary>
    public HostUpgradeError Error { get; } = error;
}
