using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Taldenix.Encryption.Relay;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Remote;

/// <summary>The remote backend's view of the OAuth authentication server.</summary>
public sealed record RemoteAuthServer(string Broker, IReadOnlyList<RemoteAuthServerAccount> Accounts, bool Loading, string Error, IReadOnlyList<string> Busy);

/// <summary>One account in the remote authentication-server view.</summary>
public sealed record RemoteAuthServerAccount(string AccountId, string Provider, string Label, string Status, bool Administrator, long Revision, DateTimeOffset CreatedAt);
/// <summary>
/// A request to perform the named action on one account; Revision carries the account revision the
/// client last saw, so the two can be compared against the server's current state.
/// </summary>
public sealed record RemoteAuthServerAct(string AccountId, string Action, long Revision);
/// <summary>
/// The result of an account action; Error carries any failure text for the caller.
/// </summary>
public sealed record RemoteAuthServerActed(string Error);
/// <summary>The remote server-account change-watch request.</summary>
public sealed record RemoteAccountsRead(string PluginId, Guid? ProjectId);

/// <summary>The remote account change-watch release.</summary>
public sealed record RemoteAccountsUnwatch(string PluginId);

/// <summary>The pushed remote account change snapshot.</summary>
public sealed record RemoteAccounts(string PluginId, IReadOnlyList<RemotePluginAccount> Accounts);
