using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Inference.Contracts;

/// <summary>Looks up the capabilities of a connection.</summary>
public interface IModelCapabilityResolver
{
    /// <summary>The connection abilities for a saved selection.</summary>
    Task<ConnectionAbilities> ResolveAsync(ModelSelection selection, CancellationToken cancellationToken = default);

    /// <summary>The connection abilities for a fully resolved route.</summary>
    Task<ConnectionAbilities> ResolveAsync(ModelRoute route, CancellationToken cancellationToken = default);
}
