using System.Collections.Immutable;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Host.Core.OAuth;

/// <summary>One open broker's linked accounts as a UI can show them. Every
/// collection is immutable, so a snapshot read on the dispatcher cannot be
/// raced by the broker reconciler that builds the next one.</summary>
public sealed record AuthServerView(
    Uri? Broker,
    ImmutableArray<AccountRow> Accounts,
    bool Loading,
    string? Error,
    ImmutableHashSet<string> Busy)
{
    /// <summary>The view before any broker is open.</summary>
    public static AuthServerView Empty { get; } = new(null, ImmutableArray<AccountRow>.Empty, false, null, ImmutableHashSet<string>.Empty);
}
