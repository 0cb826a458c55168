using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Tracks plugin generations that have been retired but are still kept alive.
/// </summary>
public sealed class GenerationUnloadMonitor : IChangeNotifier
{
    private readonly ChangeSignal changes;
    private readonly TimeProvider time;
    private readonly ILogger logger;
    private readonly object gate = new();
    private Task observing = Task.CompletedTask;
    private ImmutableArray<RetainedGeneration> retained = [];

    public GenerationUnloadMonitor(TimeProvider time, ILogger? logger = null)
    {
        this.time = time;
        this.logger = (logger ?? Log.Logger).ForContext<GenerationUnloadMonitor>();
        changes = new ChangeSignal(nameof(GenerationUnloadMonitor), this.logger);
    }

    /// <summary>The generations that did not unload within the collection window.</summary>
    public ImmutableArray<RetainedGeneration> Retained
    {
        get { lock (this.gate) return this.retained; }
    }

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) => this.changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>Waits for every observation started so far.</summary>
    public Task WaitForObservationsAsync(CancellationToken cancellationToken = default)
    {
        Task current;
        lock (this.gate) current = this.observing;
        return current.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Reports whether a retired generation has been reclaimed, remembering it when it has not within
    /// <see cref="CollectionWindow" />.
    /// </summary>
    public Task<bool> Observe(string pluginId, string version, Guid generationId, WeakReference unload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(unload);
        DateTimeOffset retiredAt = this.time.GetUtcNow();
        Task<bool> observed;
        lock (this.gate)
        {
            observed = ObserveAsync();
            // Chained so WaitForObservationsAsync covers every observation started before it was
            // called, including ones still running.
            this.observing = Task.WhenAll(this.observing, observed);
        }
        return observed;

        async Task<bool> ObserveAsync()
        {
            if (await CollectedAsync(unload).ConfigureAwait(false))
            {
                this.logger.Information("Plugin {PluginId} generation {GenerationId} unloaded", pluginId, generationId);
                return true;
            }
            // A generation is recorded only once its window has expired, with the time it was
            // retired rather than the time it was reported.
            lock (this.gate) this.retained = this.retained.Add(new RetainedGeneration(pluginId, version, generationId, retiredAt));
            this.logger.Warning("Plugin {PluginId} generation {GenerationId} was not released after {Seconds} s",
                pluginId, generationId, CollectionWindow.TotalSeconds);
            this.changes.Send();
            return false;
        }
    }

    private async Task<bool> CollectedAsync(WeakReference unload)
    {
        DateTimeOffset deadline = this.time.GetUtcNow() + CollectionWindow;
        // Records the completed-round count at entry so a round finished before this observation
        // joined is not mistaken for one it waited on.
        long seen = Joined();
        try
        {
            while (unload.IsAlive)
            {
                if (this.time.GetUtcNow() >= deadline) return false;
                seen = await RoundAsync(seen).ConfigureAwait(false);
            }
            return true;
        }
        finally { Left(); }
    }

    /// <summary>
    /// How long a retired generation is given to unload before it is reported.
    /// </summary>
    public static TimeSpan CollectionWindow { get; } = TimeSpan.FromSeconds(10);

    /// <summary>Guards the shared collection schedule.</summary>
    private static readonly object schedule = new();
    private static Task<long>? round;
    private static long completedRounds;
    private static int observations;

    /// <summary>
    /// Forces one collection after a backoff delay and reports the count of completed rounds.
    /// </summary>
    internal static async Task<long> CollectAsync()
    {
        TimeSpan delay;
        // Backoff doubles from 50 ms per completed round and is capped at one second: 50, 100,
        // 200, 400, 800, then 1000 ms.
        lock (schedule) delay = TimeSpan.FromTicks(Math.Min(500_000L << (int)Math.Min(completedRounds, 5)
            , TimeSpan.FromSeconds(1).Ticks));
        await Task.Delay(delay).ConfigureAwait(false);
        // Collect, run finalizers, collect again: objects freed by finalizers are only reclaimed
        // by the second pass.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        // Cleared before the returned count is published, or a concurrent round could join a finished one.
        lock (schedule)
        {
            round = null;
            return ++completedRounds;
        }
    }

    private static long Joined()
    {
        lock (schedule)
        {
            ++observations;
            return completedRounds;
        }
    }

    private static void Left()
    {
        // When the last observer leaves, the backoff resets so the next retirement starts with the
        // short delay.
        lock (schedule) if (--observations == 0) completedRounds = 0;
    }

    private static Task<long> RoundAsync(long seen)
    {
        lock (schedule)
        {
            // A lagging observer does not nudge on its own account: it takes the completion a faster one
            // requested. A round already in flight serves every observation it was started among, and one
            // that completed since this observation last looked serves it directly.
            if (completedRounds > seen) return Task.FromResult(completedRounds);
            return round ??= CollectAsync();
        }
    }
}
