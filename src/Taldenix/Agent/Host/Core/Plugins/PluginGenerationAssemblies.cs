/*
 * Gives one generation's plugin its dependency bindings and loads packaged assemblies off the
 * calling thread, refusing loads once the generation is fenced.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

using System.Collections.Immutable;
using System.Reflection;

using Taldenix.Agent.Plugin;

/// <summary>Exposes packaged dependencies and loads packaged assemblies for one generation.</summary>
internal sealed class PluginGenerationAssemblies : IPluginAssemblies
{
    private PluginGenerationLifetime? owner;
    private IPluginAssembly? assemblies;

    public PluginGenerationAssemblies(
        PluginGenerationLifetime generation,
        IPluginAssembly assembly,
        ImmutableArray<PluginDependencyBinding> dependencies)
    {
        this.owner = generation;
        this.assemblies = assembly;
        this.Dependencies = dependencies;
    }

    public IReadOnlyList<PluginDependencyBinding> Dependencies { get; }

    public async Task<Assembly> LoadAsync(
        string packageRelativePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageRelativePath);
        this.owner!.ThrowIfFenced();
        // The operation ties the caller's token to the generation and stays open until the load
        // finishes, because the using scope ends after the await.
        using var operation = new PluginOwnedOperation(this.owner!, cancellationToken);
        var owner = this.assemblies ?? throw new InvalidOperationException("This context has no packaged assembly owner.");
        // LoadIntegration runs on the thread pool, and both the scheduling and the work observe
        // the operation token.
        return await Task.Run(
                () => owner.LoadIntegration(packageRelativePath, operation.Token),
                operation.Token)
            .ConfigureAwait(false);
    }
}
