namespace Taldenix.Agent.Host.Core.Updates;

using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;

/// <summary>
/// The check a freshly started host runs on itself after an install: it serves when its startup
/// finished without a failure, every required core role runs a provider, the plugin catalog,
/// the session roster and the account state can be read. RunAsync gives null when it serves,
/// else why not (<see cref="HostInstallRecovery.ServeCheck"/>).
/// </summary>
public sealed class HostServeCheck(
    ApplicationLifetime lifetime,
    IPluginManager plugins,
    ICoreSessions sessions,
    BrokerAccount account)
{
    public async Task<string?> RunAsync(CancellationToken cancellationToken)
    {
        var state = await lifetime.GetStateAsync(cancellationToken).ConfigureAwait(false);
        if (state.Failure is not null)
            return state.Failure;
        if (!state.IsReady)
            return "The host did not finish its startup.";
        var catalog = await plugins.ReadCatalogAsync(cancellationToken).ConfigureAwait(false);
        // Degraded plugins still leave the host serving; only a failed host or a required role
        // without a running provider does not.
        var health = HostHealth.From(state, catalog);
        if (health.Level == HostHealthLevel.Failed)
            return health.Reason;
        foreach (var role in catalog.CoreRoles)
            if (role.Required && role.Running is null)
                return $"The required core role {role.RoleId} is not running: {role.RunningReason}";
        await sessions.ListProjectsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        await account.GetViewAsync(cancellationToken).ConfigureAwait(false);
        return null;
    }
}
