/*
 * Immutable records hold a broker's accounts, loading flag, optional error and busy strings for
 * display.
 */
namespace Taldenix.Agent.Plugin;

/// <summary>
/// Auth-broker account snapshot for presentation. Wire-shaped only.
/// </summary>
public sealed record AuthServerSnapshot(
    string Broker,
    IReadOnlyList<AuthServerAccount> Accounts,
    bool Loading,
    string? Error,
    IReadOnlyList<string> Busy);

/// <summary>
/// One account entry; Status stays a raw string, unchecked.
/// </summary>
public sealed record AuthServerAccount(
    string AccountId,
    string Provider,
    string? Label,
    string Status,
    bool Administrator,
    long Revision,
    DateTimeOffset CreatedAt);
