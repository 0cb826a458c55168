using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>
/// Resolves the selected connection/model pair against the stored provider and reported capabilities.
/// </summary>
public sealed class ModelCapabilityResolver : IModelCapabilityResolver
{
    private readonly ILlmRuntime runtime;
    private readonly ConnectionService connections;
    private readonly ModelCatalog catalog;

    /// <summary>
    /// Initializes the resolver for the current runtime, connection service, and catalog.
    /// </summary>
    /// <param name="runtime">Runtime that exposes the effective capability set.</param>
    /// <param name="connections">Service that reads connection configuration.</param>
    /// <param name="catalog">Service that validates connection authentication.</param>
    public ModelCapabilityResolver(ILlmRuntime runtime, ConnectionService connections, ModelCatalog catalog)
    {
        this.runtime = runtime;
        this.connections = connections;
        this.catalog = catalog;
    }

    /// <summary>
    /// Resolves the abilities for the selected model route.
    /// </summary>
    /// <param name="selection">Model selection to resolve.</param>
    /// <param name="cancellationToken">Token that cancels pending work.</param>
    /// <returns>The abilities supported by the selected connection/model pair.</returns>
    public async Task<ConnectionAbilities> ResolveAsync(ModelSelection selection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ModelSelectionRules.Validate(selection);
        return await ResolveAsync(selection.Route, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves the abilities for a model route after checking its connection and authentication.
    /// </summary>
    /// <param name="route">Connection, provider, and model identity to resolve.</param>
    /// <param name="cancellationToken">Token that cancels pending work.</param>
    /// <returns>The abilities supported by the selected connection/model pair.</returns>
    public async Task<ConnectionAbilities> ResolveAsync(ModelRoute route, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked first, so a cancelled call throws before the null check or any
        // validation runs.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(route);
        // Wraps the bare route in a selection with a null second argument so this overload applies
        // the same route checks as the selection overload, which calls this one after its own
        // validation.
        ModelSelectionRules.Validate(new ModelSelection(route, null));
        var stored = await connections.GetStoredAsync(route.ConnectionId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The selected model connection is not configured.");
        // The stored connection can be edited or reassigned after a route was chosen; a provider
        // mismatch means the route is stale, so the caller must pick a model again rather than
        // resolve against the wrong provider.
        if (stored.ProviderId != route.ProviderId)
        {
            throw new InvalidOperationException("The selected connection no longer belongs to the selected provider. Choose a model route again.");
        }

        // Capabilities are requested only after sign-in succeeds; a false result throws here, so
        // the runtime is never asked about an unauthenticated connection.
        if (!await catalog.SignInAsync(stored, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("The selected model connection is not authenticated.");
        }

        // Capabilities come from the runtime keyed by connection and model, not from the stored
        // record, so the result reflects what the runtime reports at call time.
        var capabilities = await runtime.GetModelCapabilitiesAsync(route.ConnectionId, route.ModelId, cancellationToken).ConfigureAwait(false);
        return ConnectionAbilities.FromProvider(capabilities);
    }
}
