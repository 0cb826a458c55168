/*
 * Forwards upgrade queue and ready-acknowledge calls to an inner IHostUpgrades. Each call runs
 * inside a PluginOwnedOperation built from the generation lifetime and the caller's token, and the
 * inner call receives the operation's token instead of the caller's.
 */
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginHostUpgrades : IHostUpgrades
{
    private readonly IHostUpgrades upgrades;
    private readonly PluginGenerationLifetime generation;

    public PluginHostUpgrades(
        IHostUpgrades upgrades,
        PluginGenerationLifetime generation)
    {
        this.upgrades = upgrades;
        this.generation = generation;
    }

    public async Task<HostUpgradeReceipt> QueueAsync(
        ConversationCommandSource caller,
        HostUpgradeRequest request,
        CancellationToken cancellationToken = default)
    {
        // The using declaration disposes the operation after the awaited call finishes, including
        // when it throws.
        using var operation = new PluginOwnedOperation(
            generation,
            cancellationToken);
        return await upgrades
            .QueueAsync(caller, request, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task<HostUpgradeReceipt> AcknowledgeReadyAsync(
        ConversationCommandSource caller,
        Guid upgradeId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(
            generation,
            cancellationToken);
        return await upgrades
            .AcknowledgeReadyAsync(caller, upgradeId, operation.Token)
            .ConfigureAwait(false);
    }
}
