/*
 * Turns one background resource's output availability into a single view, even when the guest
 * observation underneath it is replaced. The base view gets this through the ObtainAsync,
 * PrepareAsync, EndAsync and CloseAsync overrides. Each prepared observation is bound to an
 * attachment number. Every availability it reports has its revision rewritten through
 * Revision(attachment, ...) and is then republished on the ready feed. Callers either read
 * availability from the current observation or subscribe to the feed. Once the view ends, both
 * reads and the feed yield an unavailable value that carries the end's revision and failure
 * message.
 */
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

internal sealed class HostOutputObservation
    : ReattachingBackgroundView<IBackgroundOutputObservation>,
      IBackgroundOutputObservation
{
    private readonly ICoreSessions sessions;
    private readonly BackgroundResourceKey key;
    private readonly ChangeFeed<BackgroundOutputAvailability> ready =
        new("BackgroundOutput.OutputReady", nameof(HostOutputObservation), Log.Logger);

    private HostOutputObservation(ICoreSessions sessions, BackgroundResourceKey key)
    {
        this.sessions = sessions;
        this.key = key;
    }

    public static async Task<IBackgroundOutputObservation> ObserveAsync(
        ICoreSessions sessions,
        ISessionEvents events,
        BackgroundResourceKey key,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(key);
        HostOutputObservation view = new(sessions, key);
        await view.StartAsync(events, cancellationToken).ConfigureAwait(false);
        return view;
    }

    public async Task<BackgroundOutputAvailability> GetAvailabilityAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryCurrent(
            out IBackgroundOutputObservation? observation,
            out long attachment,
            out ViewEnd? end))
        {
            // TryCurrent fails once the view has ended, and end is then expected to be set, so the
            // caller gets a built unavailable value instead of an exception.
            return Unavailable(end!);
        }

        BackgroundOutputAvailability availability = await observation!
            .GetAvailabilityAsync(cancellationToken)
            .ConfigureAwait(false);
        return Map(availability, attachment);
    }

    public async ValueTask<IPluginRegistration> SubscribeAsync(
        Func<BackgroundOutputAvailability, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return await ready.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);
    }

    protected override Task<IBackgroundOutputObservation> ObtainAsync(
        CancellationToken cancellationToken) =>
        sessions.ObserveBackgroundOutputAsync(key, cancellationToken);

    protected override async Task<Action> PrepareAsync(
        IBackgroundOutputObservation next,
        long attachment,
        CancellationToken cancellationToken)
    {
        // The callback captures this attachment, so events from an observation that has since been
        // replaced fail Accepts and are dropped rather than republished.
        await next.SubscribeAsync((value, token) =>
        {
            if (Accepts(attachment))
            {
                _ = ready.SendAsync(Map(value, attachment), null);
            }

            return ValueTask.CompletedTask;
        }, cancellationToken).ConfigureAwait(false);

        BackgroundOutputAvailability availability = await next
            .GetAvailabilityAsync(cancellationToken)
            .ConfigureAwait(false);
        BackgroundOutputAvailability mapped = Map(availability, attachment);
        // Publishing the first availability waits for the returned action, so whoever calls
        // PrepareAsync decides when this attachment's value goes out on the feed.
        return () => _ = ready.SendAsync(mapped, null);
    }

    protected override ValueTask EndAsync(ViewEnd end)
    {
        // End stays unavailable after the terminal so later probers cannot read stale bytes.
        _ = ready.SendAsync(Unavailable(end), null);
        return ValueTask.CompletedTask;
    }

    protected override ValueTask CloseAsync() => ready.CloseAsync();

    private BackgroundOutputAvailability Unavailable(ViewEnd end) => new(
        key,
        end.Revision,
        OperationSupport.Unsupported,
        false,
        null,
        null,
        false,
        end.Failure.Message);

    /// <summary>
    /// Only the revision is rewritten; the with expression carries every other field of the record
    /// over unchanged.
    /// </summary>
    private static BackgroundOutputAvailability Map(
        BackgroundOutputAvailability value,
        long attachment) =>
        value with { Revision = Revision(attachment, value.Revision) };
}
