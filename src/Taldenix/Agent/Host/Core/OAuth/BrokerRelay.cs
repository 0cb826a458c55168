/*
 * Asks the broker for a provider relay's result until a reply carries a handoff, a code or an
 * error, and returns that reply.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Host.Core.OAuth;

internal static class BrokerRelay
{
    internal static async Task<ProviderRelayResponse> CollectAsync(
        BrokerClient client,
        string session,
        string relayId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);

        ProviderRelayResponse relayed;
        // A reply with none of the three fields means the relay has nothing yet, so the wait
        // repeats with no limit on rounds.
        do
        {
            relayed = await client
                .WaitProviderRelayAsync(session, new ProviderRelayRequest(relayId), cancellationToken)
                .ConfigureAwait(false);
        }
        while (relayed.Handoff is null && relayed.Code is null && relayed.Error is null);
        return relayed;
    }
}
