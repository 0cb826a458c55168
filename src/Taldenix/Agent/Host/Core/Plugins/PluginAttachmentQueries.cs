/*
 * Keeps plugin attachment rules resolved against UI targets. A change from the publication state,
 * the target resolver, the metadata notifier or any observed plugin's attachments marks the state
 * dirty and ensures one background runner exists. Each pass of that runner takes a publication
 * snapshot, syncs per-owner change subscriptions, then queries targets for each rule that begins a
 * resolution and completes it. StartAsync must be called before any change is seen. DisposeAsync
 * stops everything and completes leftover resolutions with no targets. All mutable fields are read
 * and written under gate.
 */
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Host.Core.Session;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed class PluginAttachmentQueries : IAsyncDisposable
{
    private readonly PluginPublicationState publication;
    private readonly IUiTargetResolver targets;
    private readonly IChangeNotifier metadata;
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Change subscriptions for each attachment owner in the latest snapshot; the runner adds and
    /// removes entries, and disposal empties it.
    /// </summary>
    private readonly Dictionary<PluginAttachments, IAsyncDisposable> observed = new();
    /// <summary>
    /// Task of the current runner, awaited by disposal; it starts completed so disposing before any
    /// change has nothing to wait for.
    /// </summary>
    private Task pending = Task.CompletedTask;
    /// <summary>
    /// Set by the first DisposeAsync; later calls return this same task.
    /// </summary>
    private Task? disposal;
    private IAsyncDisposable[] sources = [];
    /// <summary>
    /// A change arrived that the runner has not yet taken up.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// A runner is active, which keeps the count of runners at one or zero.
    /// </summary>
    private bool running;
    /// <summary>
    /// Set by disposal; blocks new runners, further passes and new owner subscriptions.
    /// </summary>
    private bool closed;

    public PluginAttachmentQueries(PluginPublicationState publication,
        IUiTargetResolver targets, IChangeNotifier metadata)
    {
        this.publication = publication;
        this.targets = targets;
        this.metadata = metadata;
    }

    public async Task StartAsync()
    {
        // Subscribing happens outside the lock, so disposal may run meanwhile; the closed check
        // below then disposes these instead of keeping them.
        var first = await publication.SubscribeChangesAsync(ChangedAsync).ConfigureAwait(false);
        var second = await targets.SubscribeChangesAsync(ChangedAsync).ConfigureAwait(false);
        var third = await metadata.SubscribeChangesAsync(ChangedAsync).ConfigureAwait(false);
        var subscriptions = new IAsyncDisposable[] { first, second, third };
        bool closedNow;
        lock (gate)
        {
            closedNow = closed;
            if (!closedNow) sources = subscriptions;
        }
        if (closedNow)
        {
            foreach (var subscription in subscriptions)
                await subscription.DisposeAsync().ConfigureAwait(false);
            return;
        }
        // Forces a first pass so rules resolve even if no change ever arrives.
        Changed();
    }

    /// <summary>
    /// Shared handler for every subscription: the token is ignored and work is only scheduled,
    /// never awaited, so notifiers are not held up by target queries.
    /// </summary>
    private ValueTask ChangedAsync(CancellationToken cancellationToken)
    {
        Changed();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Coalesces changes: while a runner is active, only dirty is set and that runner loops again.
    /// For example, three changes during one pass cause one extra pass, not three.
    /// </summary>
    private void Changed()
    {
        lock (gate)
        {
            if (closed) return;
            dirty = true;
            if (running) return;
            running = true;
            // The runner outlives the change that started it, so it does not take that delivery's
            // context along (its feed's delivery chain, and through it the subscriber's views).
            pending = SessionExecutionContext.StartWithoutFlow(() => Task.Run(RunAsync));
        }
    }

    private async Task RunAsync()
    {
        try
        {
            while (true)
            {
                lock (gate)
                {
                    // Clearing running under the same lock as the dirty check means a concurrent
                    // Changed either sees running false and starts a runner, or set dirty before
                    // this check.
                    if (closed || !dirty)
                    {
                        running = false;
                        return;
                    }
                    // Cleared before the pass, so a change arriving during it triggers another
                    // loop.
                    dirty = false;
                }
                var publication = await this.publication.GetSnapshotAsync(lifetime.Token)
                    .ConfigureAwait(false);
                PluginAttachments[] owners;
                IAsyncDisposable[] removed;
                PluginAttachments[] added;
                lock (gate)
                {
                    // Disposal may have happened while the snapshot was awaited; its own cleanup
                    // then handles the owners.
                    if (closed)
                    {
                        running = false;
                        return;
                    }
                    // Ordinal ordering by plugin id gives every pass the same owner order;
                    // generations whose attachments are not PluginAttachments are dropped.
                    owners = publication.Generations.Values
                        .OrderBy(static generation => generation.Candidate.PluginId,
                            StringComparer.Ordinal)
                        .Select(static generation => generation.Attachments)
                        .OfType<PluginAttachments>()
                        .ToArray();
                    // Owners no longer published lose their entry now, but their subscriptions are
                    // disposed after the lock is released.
                    var retired = observed.Keys.Except(owners).ToArray();
                    removed = retired
                        .Select(owner => observed[owner]).ToArray();
                    foreach (var owner in retired) observed.Remove(owner);
                    added = owners.Where(owner => !observed.ContainsKey(owner)).ToArray();
                }
                foreach (var subscription in removed)
                    await subscription.DisposeAsync().ConfigureAwait(false);
                foreach (var owner in added)
                {
                    // Subscribing is awaited outside the lock, so closed is checked again; if
                    // disposal started, or the owner is already present, the fresh subscription is
                    // disposed.
                    var subscription = await owner.SubscribeChangesAsync(ChangedAsync).ConfigureAwait(false);
                    bool add;
                    lock (gate) add = !closed && observed.TryAdd(owner, subscription);
                    if (!add) await subscription.DisposeAsync().ConfigureAwait(false);
                }
                foreach (var owner in owners)
                {
                    foreach (var ask in owner.Rules)
                    {
                        // Checked per rule so disposal can stop a long pass between queries.
                        lifetime.Token.ThrowIfCancellationRequested();
                        var resolution = owner.BeginResolution(ask.Id);
                        if (resolution is null) continue;
                        try
                        {
                            var targets = await this.targets.QueryAsync(
                                    resolution.Request.Target, ask.Id, lifetime.Token)
                                .ConfigureAwait(false);
                            lifetime.Token.ThrowIfCancellationRequested();
                            await owner.CompleteResolutionAsync(resolution, targets).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                        {
                            // Only cancellation caused by disposal escapes; it ends the runner
                            // through the outer handler.
                            throw;
                        }
                        catch (Exception error)
                        {
                            // Any other failure, including cancellation not caused by disposal, is
                            // logged and completes the resolution with no targets and a message,
                            // so one failing query does not stop the pass.
                            Log.ForContext("SourceContext", "Taldenix.Agent.Host.Plugins.Events")
                                .ForContext("PluginId", owner.PluginId)
                                .ForContext("GenerationId", owner.GenerationId)
                                .Warning("Attachment target query failed: {ErrorDetails}",
                                    ExceptionLogText.Shape(error));
                            await owner.CompleteResolutionAsync(resolution,
                                    [], "The renderer could not resolve this target query.")
                                .ConfigureAwait(false);
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Clearing running lets a later change start a new runner; after cancellation by
            // disposal running stays set, which is harmless because closed already blocks new
            // runners.
            lock (gate) running = false;
            throw;
        }
    }

    public ValueTask DisposeAsync()
    {
        Task work;
        TaskCompletionSource completion;
        PluginAttachments[] owners;
        IAsyncDisposable[] subscriptions;
        lock (gate)
        {
            // Repeated calls share one disposal task.
            if (disposal is not null) return new ValueTask(disposal);
            closed = true;
            // Asynchronous continuations keep callers awaiting disposal from running inside
            // CloseAsync.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            disposal = completion.Task;
            // The runner task, owners and all subscriptions are captured and detached under the
            // lock, so nothing can be added to them afterwards.
            work = pending;
            owners = observed.Keys.ToArray();
            subscriptions = [.. sources, .. observed.Values];
            sources = [];
            observed.Clear();
        }
        // Not awaited here; its outcome reaches callers through completion.
        CloseAsync(work, owners, subscriptions, completion);
        return new ValueTask(completion.Task);
    }

    private async Task CloseAsync(Task running, PluginAttachments[] owners,
        IAsyncDisposable[] subscriptions, TaskCompletionSource done)
    {
        try
        {
            // Order matters: subscriptions are dropped, then the runner is cancelled and awaited,
            // so the empty completions below do not race a pass still resolving.
            foreach (var subscription in subscriptions)
                await subscription.DisposeAsync().ConfigureAwait(false);
            await lifetime.CancelAsync().ConfigureAwait(false);
            // A runner failure other than disposal cancellation is rethrown here, faults the
            // disposal task and skips the empty completions.
            await running.ConfigureAwait(false);
            // Each rule of an owner seen at disposal that can still begin a resolution is
            // completed with an empty target list.
            foreach (var owner in owners)
                foreach (var rule in owner.Rules)
                {
                    var resolution = owner.BeginResolution(rule.Id);
                    if (resolution is not null)
                        await owner.CompleteResolutionAsync(resolution, [])
                            .ConfigureAwait(false);
                }
            done.SetResult();
        }
        catch (Exception error)
        {
            done.SetException(error);
        }
        finally
        {
            // Runs whether closing succeeds or fails.
            lifetime.Dispose();
        }
    }
}
