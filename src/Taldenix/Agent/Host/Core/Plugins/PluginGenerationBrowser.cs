/*
 * Resolves the host's IExternalOpen on each call and forwards the address to it under an operation
 * owned by the generation.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

using Taldenix.Agent.Sdk;

using Microsoft.Extensions.DependencyInjection;

/// <summary>Opens an address through the host's external opener on behalf of one generation.</summary>
internal sealed class PluginGenerationBrowser : IExternalBrowser
{
    private IServiceProvider services;
    private PluginGenerationLifetime generation;

    public PluginGenerationBrowser(IServiceProvider services, PluginGenerationLifetime generation)
    {
        this.services = services;
        this.generation = generation;
    }

    public async Task OpenAsync(Uri address, CancellationToken cancellationToken = default)
    {
        // This is true only when the call is not made inside a tracked invocation of the
        // generation, that is, when CurrentInvocationKind has no value.
        var resume = !this.generation.CurrentInvocationKind.HasValue;
        using var operation = new PluginOwnedOperation(this.generation, cancellationToken);
        await this.services.GetRequiredService<IExternalOpen>()
            .OpenAsync(address, resume, operation.Token)
            .ConfigureAwait(false);
    }
}
