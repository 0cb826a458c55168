using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// A plugin generation's web access. A client asked for with an account is bound to one of the
/// accounts the plugin declared, and a callback meant for a sign-in shown on another device goes
/// through the broker relay; everything else is the host's transport, run as operations of the
/// generation.
/// </summary>
internal sealed class PluginGenerationWebAccess(
    IWebAccess transport,
    PluginGenerationLifetime generation,
    PluginAccounts accounts,
    RelayedCallbacks relayed) : IWebAccess
{
    public async Task<IAuthorizationCallbackLease> CreateAuthorizationCallbackAsync(AuthorizationCallbackOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        var lease = options.Elsewhere
            ? await relayed.CreateAsync(options, operation.Token).ConfigureAwait(false)
            : await transport.CreateAuthorizationCallbackAsync(options, operation.Token).ConfigureAwait(false);
        if (!generation.TryOwnResource(lease))
        {
            await lease.DisposeAsync().ConfigureAwait(false);
            throw new InvalidOperationException("The plugin generation is retiring.");
        }
        return lease;
    }

    public async Task<IWebClient> CreateClientAsync(WebClientOptions? options = null, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // The account is resolved before the client exists, so an undeclared account creates nothing.
        var declaration = options?.Account is { } account ? accounts.Find(account) : null;
        var client = await transport.CreateClientAsync(options, operation.Token).ConfigureAwait(false);
        return declaration is null ? client : accounts.Wrap(client, declaration, options!.Account!.ProjectId);
    }
}
