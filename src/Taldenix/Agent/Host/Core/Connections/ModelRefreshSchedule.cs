using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Connections
{
    /// <summary>
    /// Keeps the model catalog current: it relists in the background on the interval the settings give,
    /// re-probes a connection the moment it is created or saved, and checks the sign-ins once when the
    /// loop starts.
    ///
    /// The initial population is the caller's to start; this loop only refreshes what the catalog
    /// already holds. Each refresh runs on its own task and is tracked, so nothing outlives the host:
    /// disposing cancels the pending delay and waits for any in-flight listing to finish, and a
    /// refresh that finishes on its own removes itself from the set rather than leaking one per pass.
    /// </summary>
    public sealed class ModelRefreshSchedule : IAsyncDisposable
    {
        /// <summary>How often the refresh interval setting is read while time still runs.</summary>
        public static readonly TimeSpan SettingPoll = TimeSpan.FromMinutes(1);

        private readonly ModelCatalog catalog;
        private readonly FileLlmConnectionSource connections;
        private readonly CoreSettings settings;
        private readonly TimeProvider time;
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private readonly Lock guard = new Lock();
        private readonly HashSet<Task> running = new HashSet<Task>();
        private Task started;
        private ILogger logger;

        /// <summary>Passes are timed on <paramref name="timeProvider"/> so a test can run them without sleeping.</summary>
        public ModelRefreshSchedule(ModelCatalog catalog, FileLlmConnectionSource connections,
            CoreSettings settings, TimeProvider timeProvider = null, ILogger log = null)
        {
            this.catalog = catalog;
            this.connections = connections;
            this.settings = settings;
            logger = log;
            this.time = timeProvider ?? TimeProvider.System;
        }

        private ILogger Log => logger ?? Serilog.Log.Logger;

        /// <summary>Relists the connections and refreshes each engine connection that has no engine resolved yet.</summary>
        internal void RefreshEngineRoutes()
        {
            CancellationToken cancel;
            using (guard.EnterScope())
            {
                if (stopping.IsCancellationRequested)
                    return;
                cancel = stopping.Token;
            }
            // The token is copied under the lock so a refresh never starts after disposal has
            // begun; once cancelled, this returns without listing.
            Track(async () =>
            {
                IReadOnlyList<StoredConnection> all = await connections.ListAsync(cancel).ConfigureAwait(false);
                foreach (StoredConnection stored in all)
                {
                    // Null entries in the listing are skipped; only engine connections still
                    // lacking a resolved engine are refreshed, one after another on the same
                    // token.
                    if (stored is not null && stored.Transport == Taldenix.Inference.Connect.LLM.LlmTransport.SelfHost
                        && stored.TensorEngine is null)
                        await catalog.RefreshConnectionAsync(stored.Id, cancel).ConfigureAwait(false);
                }
            });
        }

        /// <summary>Waits until the refreshes running at the time of the call have finished.</summary>
        internal Task IdleAsync()
        {
            // WhenAll snapshots the set under the lock, so refreshes added after this call are not
            // awaited by the returned task.
            using (guard.EnterScope())
                return Task.WhenAll(running);
        }

        /// <summary>Begins the loop once; later calls leave the running loop as it is.</summary>
        public void Start()
        {
            using (guard.EnterScope())
            {
                ObjectDisposedException.ThrowIf(stopping.IsCancellationRequested, this);
                // The loop starts on the first call only; the check above makes a call after
                // disposal throw instead of starting a loop that nothing would stop.
                started ??= RunAsync(stopping.Token);
            }
        }

        /// <summary>The loop for the host's lifetime, cancelled by <see cref="DisposeAsync"/>.</summary>
        private async Task RunAsync(CancellationToken cancellationToken)
        {
            // From here on a save anywhere refreshes that one connection at once, rather than at the
            // next pass: a connection rejected for a key not yet set must reappear as soon as the key
            // is.
            IPluginRegistration subscription = await connections.SubscribeConfigurationAsync(
                (string changed, CancellationToken _) =>
                {
                    // The handler only queues the refresh and returns at once, so a slow probe
                    // never holds up the save that raised it.
                    Track(() => catalog.RefreshConnectionAsync(changed, cancellationToken));
                    return ValueTask.CompletedTask;
                },
                cancellationToken).ConfigureAwait(false);
            try
            {
                // Sign-ins first, so the initial catalog is built against the sign-ins' true state.
                Track(() => catalog.CheckSignInsAsync(cancellationToken));

                // The interval is measured from loop start, so the first full refresh comes one
                // interval after Start, not immediately.
                DateTimeOffset last = time.GetUtcNow();
                try
                {
                    while (true)
                    {
                        // The delay is the poll period, not the interval, so a changed interval
                        // takes effect within a minute; with a 15 minute interval a refresh lands
                        // on the first poll at or past 15 minutes.
                        await Task.Delay(SettingPoll, time, cancellationToken).ConfigureAwait(false);
                        TimeSpan interval;
                        try
                        {
                            interval = await settings.ReadModelRefreshIntervalAsync(cancellationToken)
                                .ConfigureAwait(false);
                        }
                        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                        {
                            Log.Warning(
                                "Model refresh interval unreadable from {SettingKey} {Cause}; refresh waits for the next read",
                                "inference.model-refresh-minutes", ExceptionLogText.Cause(ex));
                            // An unreadable setting skips this poll without moving last, so the
                            // refresh happens on the first later poll whose read succeeds and
                            // finds the interval elapsed.
                            continue;
                        }
                        DateTimeOffset now = time.GetUtcNow();
                        if (now - last < interval)
                            continue;
                        last = now;

                        // The full refresh is awaited here, so passes never overlap; a pass longer
                        // than the interval delays the next poll rather than stacking.
                        await Track(() => catalog.RefreshAsync(cancellationToken)).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                }
            }
            finally
            {
                // The subscription is released even when the loop ends by cancellation, so saves
                // stop triggering refreshes after disposal.
                if (subscription is not null)
                    await subscription.DisposeAsync();
            }
        }

        /// <summary>
        /// Runs one refresh on its own task and tracks it. A failure is logged rather than allowed to
        /// come back at the next disposal, and a refresh still running when disposal begins is
        /// abandoned rather than raised at, so cancellation never surfaces as an error.
        /// </summary>
        private Task Track(Func<Task> refresh)
        {
            Task task = Task.Run(async () =>
            {
                try
                {
                    await refresh().ConfigureAwait(false);
                }
                catch (Exception ex) when (!stopping.IsCancellationRequested)
                {
                    Log.Warning("Model refresh ended without a listing {Shape}", ExceptionLogText.Shape(ex));
                }
                catch (Exception) when (stopping.IsCancellationRequested)
                {
                }
            });
            // The task is added after it may already have finished; the continuation below still
            // runs then and removes it, so the set never keeps a completed task.
            using (guard.EnterScope())
                running.Add(task);
            task.ContinueWith(done =>
            {
                using (guard.EnterScope())
                    running.Remove(done);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return task;
        }

        public async ValueTask DisposeAsync()
        {
            Task loop;
            using (guard.EnterScope())
            {
                // A second dispose returns at once, before the token source is touched again.
                if (stopping.IsCancellationRequested)
                    return;
                stopping.Cancel();
                loop = started;
            }
            // The loop is awaited outside the lock, since its own tracked refreshes take the lock
            // to remove themselves.
            if (loop is not null)
                await loop.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            // The pending delay has been cancelled, but an in-flight listing is allowed to finish or
            // to be cancelled in turn before disposal returns.
            await IdleAsync().ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            // The source is disposed only after every tracked refresh has ended, since they still
            // read its token.
            stopping.Dispose();
        }
    }
}
