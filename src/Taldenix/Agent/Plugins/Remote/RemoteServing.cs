namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// The answers to the connections the relay opens for a device, and the other things the service carries
/// to a device without being asked.
/// </summary>
/// <param name="Access">Who may connect at all.</param>
/// <param name="Roster">The list of the platform's people and messages, and their changes.</param>
/// <param name="Queue">Messages taken out of and taken back into the queue.</param>
/// <param name="Plugins">What each of this platform's plugins is and on what grid.</param>
/// <param name="Account">Who the platform signs in to a model as and whether that has lapsed.</param>
/// <param name="Pages">The rows of each service's pages.</param>
/// <param name="SignIns">The account sign-ins this platform keeps.</param>
/// <param name="Transfers">The files this platform takes from a device and takes away.</param>
/// <param name="Integrations">The chat integrations this platform hosts.</param>
internal sealed record RemoteServing(
    RemoteAccess Access, RemoteRoster Roster, RemoteQueue Queue, RemotePlugins Plugins,
    RemoteAccount Account, RemotePages Pages, RemoteSignIns SignIns, RemoteTransfers Transfers,
    RemoteIntegrations Integrations)
{
    /// <summary>Starts the parts that watch the line and the service, the roster last.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The parts that only hook the line start first; the roster is last because it waits on
        // the service, and a change it reports can then reach parts already running.
        Transfers.Start();
        Queue.Start();
        Account.Start();
        Pages.Start();
        await Roster.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Releases the parts, the integrations first and the transfers last.</summary>
    public async ValueTask DisposeAsync()
    {
        // Integrations and sign-ins are released first, so the queue's holds are put back while
        // the session is still there to take them.
        await Integrations.DisposeAsync().ConfigureAwait(false);
        await SignIns.DisposeAsync().ConfigureAwait(false);
        await Queue.DisposeAsync().ConfigureAwait(false);
        await Account.DisposeAsync().ConfigureAwait(false);
        await Pages.DisposeAsync().ConfigureAwait(false);
        await Roster.DisposeAsync().ConfigureAwait(false);
        // Transfers started first and is released last, so it stays up while every other part is
        // torn down.
        Transfers.Dispose();
    }
}
