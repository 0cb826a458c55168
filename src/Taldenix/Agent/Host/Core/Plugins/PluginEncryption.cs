using Taldenix.Agent.Host.Core.Security;
using Taldenix.Agent.Sdk;
using Taldenix.Encryption;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// One encryption-subscribing generation's view of the vault: the key and directive granted when
/// the generation started, and its reports back to the coordinator while it is alive.
/// </summary>
public sealed class PluginEncryption : IPluginEncryption
{
    private readonly PluginEncryptionCoordinator coordinator;
    private readonly PluginGenerationLifetime generation;
    private readonly PluginEncryptionGrant grant;

    public PluginEncryption(PluginEncryptionCoordinator coordinator, PluginGenerationLifetime generation)
    {
        this.coordinator = coordinator;
        this.generation = generation;
        grant = coordinator.Grant(generation.PluginId);
    }

    public StoreKey Key => grant.Key;

    public EncryptionDirective Directive => grant.Directive;

    public async ValueTask ReportAsync(PluginEncryptionState state, string? failureCategory = null, CancellationToken cancellationToken = default)
    {
        generation.ThrowIfFenced();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, generation.Lifetime);
        await coordinator.ReportAsync(generation.PluginId, state, failureCategory, linked.Token).ConfigureAwait(false);
    }
}
