/*
 * Lets a plugin subscribe to host notices once the administration gate allows it, by handing the
 * handler to PluginSubscription along with the generation lifetime. The callback given there
 * registers whatever wrapped handler PluginSubscription builds with the NotificationRouter.
 */
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginHostNotices : IHostNotices
{
    private readonly NotificationRouter router;
    private readonly PluginGenerationLifetime generation;
    private readonly PluginAdministrationGate administration;

    public PluginHostNotices(
        NotificationRouter router,
        PluginGenerationLifetime generation,
        PluginAdministrationGate administration)
    {
        this.router = router;
        this.generation = generation;
        this.administration = administration;
    }

    public async ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<HostNotice, CancellationToken, ValueTask> shown,
        CancellationToken cancellationToken = default)
    {
        // The null check runs before the gate, so a missing handler fails with
        // ArgumentNullException whatever the gate would decide.
        ArgumentNullException.ThrowIfNull(shown);
        administration.Require();
        return await PluginSubscription<HostNotice>
            .SubscribeAsync(
                generation,
                "Notices.Shown",
                nameof(NotificationRouter),
                (wrapped, token) => router.SubscribeNoticesAsync(wrapped, token),
                shown,
                cancellationToken)
            .ConfigureAwait(false);
    }
}
