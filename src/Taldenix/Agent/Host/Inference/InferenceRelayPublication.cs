/*
 * Keeps a publisher supplied with a snapshot of inference settings: connection rows, per-account
 * usage rows and engine rows, rebuilt whenever connections, usage, engines, drivers or the model
 * catalog change. Prepare must run once before ActivateAsync or Withdraw; it records the
 * generation and publishes an empty snapshot. ActivateAsync subscribes to the sources, turns
 * serving on, activates the generation and triggers a build, while Withdraw turns serving off.
 * Every change goes through Changed, which runs at most one publishing loop at a time and
 * otherwise marks the change as pending. All snapshots take their revision from one shared
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Inference;

internal sealed partial class InferenceRelayPublication : IAsyncDisposable
{
    /// <summary>
    /// Stamped on every publication, including the empty one sent by Prepare.
    /// </summary>
    internal const string SettingsSurfaceId = "providers";

    private IInferencePublisher publisher;
    private FileLlmConnectionSource connectionSource;
    private AccountUsage usageTracker;
    private RemoteEngineHost engineHost;
    private DriverStore driverStore;
    private ModelCatalog modelCatalog;

    /// <summary>
    /// Single-slot semaphore, so only one BuildAsync reads the sources at a time.
    /// </summary>
    private readonly SemaphoreSlim building;
    private readonly List<IAsyncDisposable> subscriptions;
    private readonly CancellationTokenSource stopping;
    private readonly object gate;
    /// <summary>
    /// Null until Prepare, and ActivateAsync, Withdraw and BuildAsync depend on it being set.
    /// </summary>
    private InferenceGenerationIdentity? identity;
    private Taldenix.Agent.Sdk.IPluginRegistration? configuration;
    /// <summary>
    /// Raised with Interlocked for the prepared snapshot and for each build, so the prepared
    /// snapshot gets 1 and the first built one gets 2.
    /// </summary>
    private long revision;
    /// <summary>
    /// serving, pending and publishing are read and written only while holding gate.
    /// </summary>
    private bool serving;
    private bool pending;
    /// <summary>
    /// Starts completed so that the first Changed call can begin a publishing loop.
    /// </summary>
    private Task publishing;

    public InferenceRelayPublication(IInferencePublisher relay, FileLlmConnectionSource connections, AccountUsage accountUsage, RemoteEngineHost engines, DriverStore drivers, ModelCatalog catalog)
    {
        publisher = relay;
        connectionSource = connections;
        usageTracker = accountUsage;
        engineHost = engines;
        driverStore = drivers;
        modelCatalog = catalog;
        building = new SemaphoreSlim(1, 1);
        subscriptions = [];
        stopping = new CancellationTokenSource();
        gate = new object();
        publishing = Task.CompletedTask;
    }

    internal void Prepare(InferenceGenerationIdentity generation)
    {
        ArgumentNullException.ThrowIfNull(generation);
        // A second call throws, so the generation and the first revision are set only once.
        if (identity is not null)
        {
            throw new InvalidOperationException("The relay publication is prepared once.");
        }

        identity = generation;
        publisher.Prepare(new InferencePublication(generation, Interlocked.Increment(ref revision), SettingsSurfaceId, Array.Empty<InferenceConnectionRow>(), Array.Empty<InferenceAccountUsageRow>(), Array.Empty<InferenceEngineRow>(), null));
    }

    internal async Task ActivateAsync(CancellationToken cancellationToken)
    {
        InferenceGenerationIdentity generation = identity ?? throw new InvalidOperationException("The relay publication is not prepared.");
        // Subscribing only while the list is empty keeps an activation after Withdraw from
        // registering the handlers a second time.
        if (subscriptions.Count == 0)
        {
            // The configuration subscription is held apart from the other four, and DisposeAsync
            // releases both.
            configuration = await connectionSource.SubscribeConfigurationAsync((_, _) => Changed(), cancellationToken).ConfigureAwait(false);
            subscriptions.Add(await usageTracker.SubscribeChangesAsync(_ => Changed(), cancellationToken).ConfigureAwait(false));
            subscriptions.Add(await engineHost.SubscribeChangesAsync(_ => Changed(), cancellationToken).ConfigureAwait(false));
            subscriptions.Add(await driverStore.SubscribeChangesAsync(_ => Changed(), cancellationToken).ConfigureAwait(false));
            subscriptions.Add(await modelCatalog.SubscribeChangesAsync(_ => Changed(), cancellationToken).ConfigureAwait(false));
        }

        // serving is set before Changed runs, so that call passes the serving check instead of
        // being dropped.
        lock (gate)
        {
            serving = true;
        }
        publisher.Activate(generation);
        // Changed only starts a loop, so this await returns without waiting for the snapshot to be
        // published.
        await Changed().ConfigureAwait(false);
    }

    internal void Withdraw(bool replacing)
    {
        InferenceGenerationIdentity generation = identity ?? throw new InvalidOperationException("The relay publication is not prepared.");
        lock (gate)
        {
            // With serving cleared, later Changed calls do nothing and a running loop stops after
            // its current build.
            serving = false;
        }
        publisher.Withdraw(generation, replacing);
    }

    /// <summary>
    /// When not serving it ignores the change; while a loop runs it only sets pending, so that loop
    /// builds once more; otherwise it starts a new loop. Ten changes during one build therefore
    /// cause one extra build, not ten.
    /// </summary>
    private ValueTask Changed()
    {
        lock (gate)
        {
            if (!serving) return ValueTask.CompletedTask;
            if (!publishing.IsCompleted)
            {
                pending = true;
                return ValueTask.CompletedTask;
            }

            publishing = PublishAsync();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Builds and publishes a snapshot, then again for as long as changes arrived meanwhile; a
    /// failed build is logged and the next change tries again.
    /// </summary>
    private async Task PublishAsync()
    {
        // Leaves the caller's lock before any source is read.
        await Task.Yield();
        while (true)
        {
            try
            {
                publisher.Publish(await BuildAsync(stopping.Token).ConfigureAwait(false));
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error)
            {
                Serilog.Log.Warning(error, "The inference settings snapshot could not be built");
            }

            lock (gate)
            {
                // pending is cleared on both paths, so a change that arrived after Withdraw does
                // not carry over into the next activation.
                if (!pending || !serving)
                {
                    pending = false;
                    return;
                }
                pending = false;
            }
        }
    }

    private async Task<InferencePublication> BuildAsync(CancellationToken cancellationToken)
    {
        // Waits on the stopping token, so a build queued behind another ends when DisposeAsync
        // cancels it.
        await building.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            IReadOnlyList<Taldenix.Agent.Host.Core.Connections.StoredConnection> stored = await connectionSource.ListAsync(cancellationToken).ConfigureAwait(false);
            IReadOnlyList<UnknownConnection> unknown = await connectionSource.ListUnknownAsync(cancellationToken).ConfigureAwait(false);
            HashSet<string> kinds = [.. engineHost.Kinds.Select(kind => kind.Implementation.Id)];
            // An engine-backed connection whose Endpoint names no registered kind becomes
            // UnknownEngineKind; the initializer belongs to the Available branch and sets
            // MaximumConcurrentWorkers only for connections without a TensorEngine.
            List<InferenceConnectionRow> rows = stored.Select(connection => connection.TensorEngine is not null && !kinds.Contains(connection.Endpoint)
                ? new InferenceConnectionRow(connection.Id, connection.ProviderId, connection.DisplayName, InferenceConnectionState.UnknownEngineKind, "Engine kind '" + connection.Endpoint + "' is not registered in this application. The entry is kept unchanged.")
                : new InferenceConnectionRow(connection.Id, connection.ProviderId, connection.DisplayName, InferenceConnectionState.Available, null)
                { MaximumConcurrentWorkers = connection.TensorEngine is null ? connection.MaximumConcurrentWorkers : null }).ToList();
            // Records without an Id are dropped; a missing display name falls back to the Id and a
            // missing provider to an empty string.
            rows.AddRange(unknown.Where(record => record.Id is not null).Select(record => new InferenceConnectionRow(record.Id!, record.ProviderId ?? string.Empty, record.DisplayName ?? record.Id!, InferenceConnectionState.UnknownProvider, "This version does not read this connection. It is kept unchanged.")));

            List<InferenceAccountUsageRow> usage = [];
            // Usage rows exist only for connections without a TensorEngine, and only when the
            // tracker returns a view.
            foreach (var box in stored.Where(connection => connection.TensorEngine is null))
            {
                AccountUsageView? view = await usageTracker.ReadAsync(box.Id, cancellationToken).ConfigureAwait(false);
                if (view is not null) usage.Add(Row(view));
            }

            var states = engineHost.EngineStates();
            IReadOnlyList<EngineLoadReport> reports = driverStore.Current.LoadReports;
            InferenceEngineRow[] engines = [.. stored.Where(connection => connection.TensorEngine is not null).Select(connection =>
            {
                // A connection missing from EngineStates shows as Unloaded with a null second
                // value; the load report is the first whose ConnectionId matches, or null.
                var state = states.GetValueOrDefault(connection.Id, (InferenceEngineState.Unloaded, null));
                return new InferenceEngineRow(connection.Id, connection.Endpoint, connection.DisplayName, state.Item1, reports.FirstOrDefault(report => report.ConnectionId == connection.Id), state.Item2);
            })];
            // Taking the revision at the end of the build, still inside the semaphore, keeps
            // revision numbers in build order.
            long number = Interlocked.Increment(ref revision);
            return new InferencePublication(identity!, number, SettingsSurfaceId, rows, usage, engines, null);
        }
        finally
        {
            building.Release();
        }
    }

    internal static InferenceAccountUsageRow Row(AccountUsageView view) => new(view.ConnectionId, view.DisplayName, view.ConfigurationVersion, view.Generation, view.State, view.Snapshot, view.LastAttempt, view.Diagnostic);

    public async ValueTask DisposeAsync()
    {
        Task running;
        lock (gate)
        {
            serving = false;
            running = publishing;
        }

        await stopping.CancelAsync().ConfigureAwait(false);
        // Subscriptions are released only after the running loop has ended, which the cancellation
        // and the cleared serving flag bring about.
        await running.ConfigureAwait(false);
        if (configuration is not null)
        {
            await configuration.DisposeAsync().ConfigureAwait(false);
        }

        foreach (IAsyncDisposable subscription in subscriptions)
        {
            await subscription.DisposeAsync().ConfigureAwait(false);
        }

        subscriptions.Clear();
        // The token source and semaphore are disposed last, when no loop can still use them.
        stopping.Dispose();
        building.Dispose();
    }
}
