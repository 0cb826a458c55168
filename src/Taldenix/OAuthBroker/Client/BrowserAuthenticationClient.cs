using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Taldenix.OAuthBroker.Client;

/// <summary>
/// The converter makes the account state travel as its lowercase wire name, so a payload holding a
/// number or an unlisted name fails to deserialize.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<AccountStatus>))]
public enum AccountStatus
{
    [System.Text.Json.Serialization.JsonStringEnumMemberName("pending")]
    Pending,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("active")]
    Active,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("denied")]
    Denied,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("disabled")]
    Disabled,
}

/// <summary>The relay close codes a client acts on.</summary>
public static class RelayCloseCodes
{
    /// <summary>
    /// These sit in the 4000–4999 range WebSocket reserves for application use, so they cannot
    /// collide with the protocol's own codes.
    /// </summary>
    public const int ProtocolError = 4400;
    public const int AccountRefused = 4403;
    public const int ClientConflict = 4409;
    public const int Replaced = 4410;
    public const int TooLarge = 4413;
    public const int TooSlow = 4429;
}

/// <summary>Size limits of the relay transport.</summary>
public static class RelayLimits
{
    /// <summary>
    /// Four mebibytes, 4 × 1024 × 1024 bytes; a frame above this is what the TooLarge close code
    /// answers.
    /// </summary>
    public const int FrameBytes = 4194304;
}

/// <summary>The identity a relay client presents.</summary>
public sealed record RelayClientInfo(string ClientId, string Kind, string Name, string Version,
    string OperatingSystem, string PublicKey)
{
    public bool Headless { get; init; }
    public int Contract { get; init; }
    public int ContractFrom { get; init; }
}

/// <summary>Relay client kinds the framework speaks today.</summary>
public static class RelayClientKinds
{
    public const string Harness = "harness";
    public const string Phone = "phone";
}

/// <summary>Opens a web socket to the given URI with the given request headers.</summary>
public delegate Task<System.Net.WebSockets.WebSocket> RelaySocketFactory(Uri uri,
    IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken);
