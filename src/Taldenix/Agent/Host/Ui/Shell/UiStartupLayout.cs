/*
 * Keeps a current list of startup attachment matches derived from the published plugin startup
 * layout. After StartAsync, change signals from the publication state, the target catalog and the
 * surface scopes all go through Invalidate. Invalidate keeps at most one background RunAsync loop
 * alive, and that loop re-resolves until no invalidation arrived during the last pass. Each pass
 * queries targets for every anchored startup attachment, checks presentation and scope, and
 * publishes an immutable view that advances the ready revision and wakes waiters.
 * WaitUntilReadyAsync returns once a published view covers the current publication revision, and
 * DisposeAsync stops the sources and awaits the loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Components.Shell;
using Taldenix.Agent.Plugin;
using Serilog;

namespace Taldenix.Agent.Host.Ui.Shell;

public sealed class UiStartupLayout(
    PluginPublicationState publication,
    UiTargetResolver targets,
    UiTargetCatalog catalog,
    PluginSurfaceScopes scopes) : IChangeNotifier, IAsyncDisposable
{
    /// <summary>
    /// Guards every mutable field below; current is also written under it but read without it
    /// through Volatile.Read in Current.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Cancelled in DisposeAsync to abort a resolution pass that is in flight.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly ChangeSignal changes = new(nameof(UiStartupLayout));
    private PluginStartupLayoutView current = new(false, []);
    /// <summary>
    /// Highest publication revision covered by a published view; -1 means nothing has been
    /// published yet, so every real revision keeps waiters waiting.
    /// </summary>
    private long readyRevision = -1;
    /// <summary>
    /// Replaced and completed on each Publish, so every waiter holding the old task wakes and
    /// re-checks; asynchronous continuations keep those waiters from running inside the lock.
    /// </summary>
    private TaskCompletionSource readinessChanged =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private IAsyncDisposable[] subscriptions = [];
    private Task pending = Task.CompletedTask;
    /// <summary>
    /// dirty means another pass is needed; running means a RunAsync loop exists, so invalidations
    /// during a pass only set dirty and the same loop handles them.
    /// </summary>
    private bool started, dirty, running, closed;

    public PluginStartupLayoutView Current
        => Volatile.Read(ref current);

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        return changes.SubscribeAsync(callback, cancellationToken);
    }

    internal async Task WaitUntilReadyAsync(
        CancellationToken cancellationToken = default)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The requested revision is re-read on every iteration because publication may advance
            // while waiting, e.g. readyRevision 4 against a snapshot at 5 waits for the next
            // Publish and then reads again.
            var requested = await publication
                .GetSnapshotAsync(cancellationToken)
                .ConfigureAwait(false);

            Task changed;
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(closed, this);
                if (started && readyRevision >= requested.StartupLayout.Revision)
                {
                    break;
                }

                // Captured under the lock so a Publish between the check and the await cannot be
                // missed.
                changed = readinessChanged.Task;
            }

            // When disposal completes this task, the next iteration throws ObjectDisposedException
            // instead of waiting forever.
            await changed.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    internal async Task StartAsync()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            if (started)
                throw new InvalidOperationException(
                    "Startup layout observation is already running.");

            // Set before subscribing so a second call fails at once; invalidations arriving before
            // the final Invalidate only mark dirty.
            started = true;
        }

        var subscription = await publication.SubscribeChangesAsync(InvalidatedAsync);
        var targetSubscription =
            await catalog.SubscribeChangesAsync(InvalidatedAsync);
        var scopeSubscription = await scopes.SubscribeChangesAsync(InvalidatedAsync);

        var retained = new[]
        {
            subscription,
            targetSubscription,
            scopeSubscription
        };

        // Disposal can happen while the subscriptions are being awaited; they were then never
        // stored, so they are disposed here instead.
        bool wasClosed;
        lock (gate)
        {
            wasClosed = closed;
            if (!wasClosed)
                subscriptions = retained;
        }

        if (wasClosed)
        {
            foreach (var item in retained)
                await item.DisposeAsync();
            return;
        }

        // Forces a first pass even if no source reports a change, which is what first makes the
        // view Ready.
        Invalidate();
    }

    private ValueTask InvalidatedAsync(CancellationToken cancellationToken)
    {
        Invalidate();
        return ValueTask.CompletedTask;
    }

    private void Invalidate()
    {
        lock (gate)
        {
            if (closed || !started)
                return;

            dirty = true;
            if (running)
                return;

            running = true;
            // Running on the thread pool keeps resolution out of the notifier's callback, and
            // pending lets DisposeAsync await it.
            pending = Task.Run(RunAsync);
        }
    }

    private async Task RunAsync()
    {
        while (true)
        {
            lock (gate)
            {
                // running is cleared in the same lock hold that sees dirty false, so a later
                // Invalidate starts a new loop and no change is lost.
                if (closed || !dirty)
                {
                    running = false;
                    break;
                }

                // Cleared before resolving, so a change during ResolveAsync causes another pass.
                dirty = false;
            }

            try
            {
                await ResolveAsync();
            }
            catch (OperationCanceledException)
                when (lifetime.IsCancellationRequested)
            {
                // Only cancellation from disposal ends the loop; closed is already set then, so
                // Invalidate returns early.
                break;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Startup layout resolution failed");
                try
                {
                    var publicationSnapshot = await publication
                        .GetSnapshotAsync()
                        .ConfigureAwait(false);
                    // Publishes an empty but Ready view so waiters are released; if the snapshot
                    // read also fails, the revision does not advance and waiters keep waiting.
                    Publish(publicationSnapshot.StartupLayout.Revision, []);
                }
                catch (Exception snapshotException)
                {
                    Log.Error(snapshotException, "Startup layout snapshot read failed");
                }
            }
        }
    }

    private async Task ResolveAsync()
    {
        var snapshot = await publication.GetSnapshotAsync(lifetime.Token)
            .ConfigureAwait(false);
        var matches = new List<PluginStartupMatch>();

        foreach (var candidate in snapshot.StartupLayout.Candidates)
        {
            foreach (var surface in candidate.Layout.Surfaces)
            foreach (var attachment in surface.StartupAttachments
                         .Where(rule => rule.Presentation == "anchored"))
            {
                var identity = new PluginStartupIdentity(
                    candidate.Candidate, surface.SurfaceId, attachment.Id);
                var request = PluginAttachments.StartupRequest(
                    surface.SurfaceId, attachment);

                // Reused only when the loaded generation is for the same candidate and holds a
                // manifest-owned rule with the same rule id and surface id.
                Guid? retainedAttachmentId = null;
                if (snapshot.Generations.TryGetValue(
                        identity.Candidate.PluginId, out var generation)
                    && generation.Candidate == identity.Candidate)
                {
                    retainedAttachmentId = generation.Attachments?.Rules
                        .FirstOrDefault(item => item.ManifestOwned
                                                && item.RuleId == attachment.Id
                                                && item.Request.SurfaceId == surface.SurfaceId)
                        ?.Id;
                }

                var discovered = await targets.QueryStartupAsync(
                    request.Target, identity, retainedAttachmentId,
                    lifetime.Token);

                foreach (var target in discovered)
                {
                    // Targets failing the presentation or scope check are still recorded, with the
                    // message and a false success flag; other exception types abort the whole
                    // pass.
                    string? diagnostic = null;
                    try
                    {
                        if (!target.Presentations.Contains(request.Presentation))
                            throw new ArgumentException(
                                "The target does not support the requested presentation.");

                        await scopes.ResolveAsync(
                            identity.Candidate.PluginId, "StartupLayout",
                            surface.Scope, target.Scope, null, lifetime.Token);
                    }
                    catch (Exception exception)
                        when (exception is ArgumentException
                               or KeyNotFoundException
                               or ObjectDisposedException)
                    {
                        diagnostic = exception.Message;
                        Log.Warning(
                            "Plugin {PluginId} startup attachment {AttachmentId}: {Diagnostic}",
                            identity.Candidate.PluginId, identity.AttachmentId, diagnostic);
                    }

                    matches.Add(new PluginStartupMatch(
                        snapshot.StartupLayout.Revision, identity, target,
                        diagnostic is null, diagnostic));
                }
            }
        }

        // Uses the revision read at the start of the pass; later changes have already marked dirty
        // and cause another pass.
        Publish(snapshot.StartupLayout.Revision, matches);
    }

    private void Publish(long revision, IReadOnlyList<PluginStartupMatch> matches)
    {
        bool changed;
        lock (gate)
        {
            if (closed)
                return;

            var next = new PluginStartupLayoutView(
                true, matches.ToArray().ToImmutableArray());
            // Subscribers are told only on the first Ready view or when the matches differ by
            // default element equality; waiters are released in either case.
            changed = !current.Ready
                      || !current.Matches.SequenceEqual(next.Matches);
            Volatile.Write(ref current, next);
            // Only moves forward, so a failing pass that publishes an older revision cannot lower
            // readiness.
            if (revision > readyRevision)
                readyRevision = revision;

            var released = readinessChanged;
            readinessChanged = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            released.TrySetResult();
        }

        if (changed)
            changes.Send();
    }

    /// <summary>
    /// Marks closed and wakes waiters, disposes subscriptions so no new invalidations arrive,
    /// cancels the running pass, awaits the loop, and disposes the token source last; later calls
    /// return immediately.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task outstanding;
        IAsyncDisposable[] retained;
        lock (gate)
        {
            if (closed)
                return;

            closed = true;
            retained = subscriptions;
            subscriptions = [];
            outstanding = pending;
            readinessChanged.TrySetResult();
        }

        foreach (var subscription in retained)
            await subscription.DisposeAsync();

        await lifetime.CancelAsync();
        await outstanding;
        lifetime.Dispose();
    }
}
