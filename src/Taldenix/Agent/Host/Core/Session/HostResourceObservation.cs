/*
 * Republishes the owner's background resource changes for an optional session id, through a view
 * that can switch to a fresh owner observation. Each prepared observation is tied to an attachment
 * number. Its changes must pass Accepts before they are forwarded, and both change and snapshot
 * revisions are rewritten with that attachment. After the first snapshot is read, the returned
 * action announces it as a CoverageChanged event that carries the whole mapped snapshot. Snapshot
 * reads go to the current observation and throw ObjectDisposedException when none is current, and
 * ending the view closes the change feed.
 */
using Taldenix.Agent.Sdk;
namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Revisions from different owner attempts are interpreted through an opaque attachment
/// boundary instead of by mutating one guest revision in place.
/// </summary>
internal sealed class HostResourceObservation
    : ReattachingBackgroundView<IBackgroundResourceObservation>,
      IBackgroundResourceObservation
{
    private readonly ICoreSessions sessions;
    private readonly Guid? sessionId;
    private readonly ChangeFeed<BackgroundResourceChanged> changes =
        new("BackgroundResources.Changed", nameof(HostResourceObservation), Serilog.Log.Logger);

    private HostResourceObservation(ICoreSessions sessions, Guid? sessionId)
    {
        this.sessions = sessions;
        this.sessionId = sessionId;
    }

    public static async Task<IBackgroundResourceObservation> ObserveAsync(
        ICoreSessions sessions,
        ISessionEvents events,
        Guid? sessionId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        HostResourceObservation view = new(sessions, sessionId);
        await view.StartAsync(events, cancellationToken).ConfigureAwait(false);
        return view;
    }

    public async Task<BackgroundResourceSetSnapshot> GetSnapshotAsync(
        CancellationToken cancellationToken = default)
    {
        // When TryCurrent fails, this throws ObjectDisposedException whatever the end reason; the
        // output view builds an unavailable value instead.
        ObjectDisposedException.ThrowIf(
            !TryCurrent(out IBackgroundResourceObservation? observation, out long attachment, out _),
            this);
        BackgroundResourceSetSnapshot snapshot = await observation!
            .GetSnapshotAsync(cancellationToken)
            .ConfigureAwait(false);
        return Map(snapshot, attachment);
    }

    public async ValueTask<IPluginRegistration> SubscribeAsync(
        Func<BackgroundResourceChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(!IsLive, this);
        return await changes.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);
    }

    protected override Task<IBackgroundResourceObservation> ObtainAsync(
        CancellationToken cancellationToken) =>
        sessions.ObserveBackgroundResourcesAsync(sessionId, cancellationToken);

    protected override async Task<Action> PrepareAsync(
        IBackgroundResourceObservation next,
        long attachment,
        CancellationToken cancellationToken)
    {
        // Subscribe before reading the snapshot so the gap belongs to the owner's event
        // stream instead of being missed between the two calls.
        await next.SubscribeAsync((change, token) =>
        {
            // Events from a superseded attachment fail Accepts and are dropped. Accepted ones are
            // sent fire-and-forget and tagged with sessionId.
            if (Accepts(attachment))
            {
                _ = changes.SendAsync(Map(change, attachment), sessionId);
            }

            return ValueTask.CompletedTask;
        }, cancellationToken).ConfigureAwait(false);

        BackgroundResourceSetSnapshot snapshot = await next
            .GetSnapshotAsync(cancellationToken)
            .ConfigureAwait(false);
        BackgroundResourceSetSnapshot mapped = Map(snapshot, attachment);
        // The first snapshot goes out as a CoverageChanged change whose revision is the mapped
        // snapshot's own, so both carry the same attachment-qualified value.
        return () => _ = changes.SendAsync(new BackgroundResourceChanged(
            mapped.Revision,
            BackgroundResourceChange.CoverageChanged,
            null,
            mapped), sessionId);
    }

    /// <summary>
    /// No unavailable value is sent here, unlike the output view; ending closes the feed exactly as
    /// CloseAsync does.
    /// </summary>
    protected override ValueTask EndAsync(ViewEnd end) => changes.CloseAsync();

    protected override ValueTask CloseAsync() => changes.CloseAsync();

    /// <summary>Locally minted so users of different attachments cannot collide.</summary>
    private static BackgroundResourceSetSnapshot Map(
        BackgroundResourceSetSnapshot snapshot,
        long attachment) =>
        snapshot with { Revision = Revision(attachment, snapshot.Revision) };

    /// <summary>
    /// The nested snapshot is mapped too, so a change's own revision and its snapshot's revision
    /// both pass through the same attachment.
    /// </summary>
    private static BackgroundResourceChanged Map(
        BackgroundResourceChanged change,
        long attachment) =>
        change with
        {
            Revision = Revision(attachment, change.Revision),
            Snapshot = Map(change.Snapshot, attachment),
        };
}
