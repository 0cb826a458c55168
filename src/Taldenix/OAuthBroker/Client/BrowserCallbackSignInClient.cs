/*
 * Declares the seams a browser sign-in works through, plus the broker's string constants. A
 * factory creates a callback receiver bound to an expected state. The receiver exposes its
 * redirect URI and waits for the loopback callback's parameters. A launcher opens the provider's
 * authorization URL. The static classes give the exact strings for broker problem codes, purposes,
 * roles and application names.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace Taldenix.OAuthBroker.Client;

/// <summary>Seam for opening the provider's authorization URL; the application owns process opening.</summary>
public interface IBrowserLauncher
{
    /// <summary>
    /// Returns a Task, so callers await the opening and can cancel it through the token.
    /// </summary>
    Task OpenAsync(Uri url, CancellationToken cancellationToken);
}

/// <summary>Receives a sign-in's final loopback callback.</summary>
public interface ISignInCallback : IAsyncDisposable
{
    /// <summary>
    /// A property rather than a result of WaitAsync, so the URI is available before the wait
    /// begins.
    /// </summary>
    Uri RedirectUri { get; }

    /// <summary>
    /// Yields the callback's parameters as a read-only string-to-string map; because the receiver
    /// is IAsyncDisposable, the holder disposes it once waiting ends.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> WaitAsync(CancellationToken cancellationToken);
}

/// <summary>Creates a callback receiver for an expected state.</summary>
public interface ISignInCallbackFactory
{
    /// <summary>
    /// The expected state is fixed at creation, so a sign-in with a different state needs a new
    /// receiver.
    /// </summary>
    Task<ISignInCallback> CreateAsync(string expectedState, CancellationToken cancellationToken);
}

/// <summary>The broker's stable machine-readable problem codes a client acts on.</summary>
public static class BrokerErrors
{
    /// <summary>
    /// These values are the wire strings matched against broker problem codes: renaming a constant
    /// keeps matching, but changing its string does not.
    /// </summary>
    public const string InvalidRequest = "invalid_request";
    public const string InvalidRedirect = "invalid_redirect";
    public const string UnknownProvider = "unknown_provider";
    public const string UnknownApplication = "unknown_application";
    public const string PurposeNotAllowed = "purpose_not_allowed";
    public const string InvalidState = "invalid_state";
    public const string InvalidHandoff = "invalid_handoff";
    public const string IdentityRejected = "identity_rejected";
    public const string BrokerSignInRequired = "broker_signin_required";
    public const string AccountPending = "account_pending";
    public const string AccountDisabled = "account_disabled";
    public const string Forbidden = "forbidden";
    public const string NotFound = "not_found";
    public const string Conflict = "conflict";
    public const string InvalidTransition = "invalid_transition";
    public const string SnapshotRequired = "snapshot_required";
    public const string ServerKeyUnavailable = "server_key_unavailable";
    public const string RateLimited = "rate_limited";
    public const string ProviderError = "provider_error";
    public const string NoKey = "no_key";
    public const string KeyConflict = "key_conflict";
    public const string FingerprintMismatch = "fingerprint_mismatch";
    public const string Reauthorize = "reauthorize";
    public const string NotRevocable = "not_revocable";
    public const string AuthorizationPending = "authorization_pending";
    public const string ExpiredDeviceCode = "expired_device_code";
}

/// <summary>The purposes the broker currently accepts.</summary>
public static class BrokerPurposes
{
    /// <summary>
    /// Each purpose is a literal string value.
    /// </summary>
    public const string BrokerSignIn = "broker-signin";
    public const string Create = "create";
    public const string Unlock = "unlock";
    public const string Store = "store";
}

/// <summary>The broker roles a client inspects.</summary>
public static class BrokerRoles
{
    public const string Administrator = "administrator";
}

/// <summary>Stable application names.</summary>
public static class BrokerApplications
{
    /// <summary>
    /// Names and values differ here; TaldenixAgent carries "agent-ds", and it is the value that
    /// identifies the application.
    /// </summary>
    public const string TaldenixAgent = "agent-ds";
    public const string Tickets = "tickets";
    public const string ConversationMemory = "conversation-memory";
    public const string TaldenixPhone = "taldenix-phone";
    public const string QuiltVision = "quiltvision";
}
