using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Lets a connected Harness watch what the agent tells its user.</summary>
internal sealed class RemoteNotices : IAsyncDisposable
{
    private readonly IHostNotices notices;
    private readonly RemoteLink link;
    private readonly Func<IReadOnlyList<string>> watchers;
    private readonly Microsoft.Extensions.Logging.ILogger logger;
    private IAsyncDisposable? subscription;

    public RemoteNotices(IHostNotices notices, RemoteLink link, Func<IReadOnlyList<string>> watchers, Microsoft.Extensions.Logging.ILogger logger)
    {
        this.notices = notices;
        this.link = link;
        this.watchers = watchers;
        this.logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
        => subscription = await notices.SubscribeAsync(ShownAsync, cancellationToken).ConfigureAwait(false);

    public async ValueTask DisposeAsync()
    {
        // Exchange makes dispose idempotent: a second call finds null and disposes nothing.
        var ended = Interlocked.Exchange(ref subscription, null);
        if (ended is not null) await ended.DisposeAsync().ConfigureAwait(false);
    }

    internal async ValueTask ShownAsync(HostNotice notice, CancellationToken cancellationToken)
    {
        // Remote's own notices echo a question the Harness already holds an open prompt for
        if (notice.FeatureId == "taldenix.remote") return;
        // The notice is built once and the same body is sent to every watcher.
        var sent = new RemoteNotice(notice.Title, notice.Message, notice.Level.ToString());
        // The watcher list is read fresh for each notice, so a Harness that has just disconnected
        // or connected is taken into account.
        foreach (var client in watchers())
        {
            // One Harness that cannot hear it does not make another miss it — and a notice too large for a
            // connection of lesser capability stops at that connection, not at the agent
            try { await link.SendAsync(client, "notice", sent, cancellationToken: cancellationToken).ConfigureAwait(false); }
            catch (Exception exception) when (exception is RemoteUnavailableException or RelayFrameTooLargeException) { RemoteLog.Warning(logger, "A notice for " + client + " was not sent", exception); }
        }
    }
}
