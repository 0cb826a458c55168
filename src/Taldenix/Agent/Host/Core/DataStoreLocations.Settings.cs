using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core;

public sealed partial class DataStoreLocations
{
    /// <summary>Keeps the setting honest: a change of it moves the data store.</summary>
    /// <remarks>The watch outlives any one move, so a plugin can restore the
    /// setting on the way out and the folder moves back with it; comparisons
    /// read the live folders, so the return trip is never one move behind.
    /// Each change waits its turn behind the previous one — the moves must
    /// run one after another, in the order the values were written.</remarks>
    private async Task WatchSettingAsync(CancellationToken cancellationToken)
    {
        // A quick check; the compare-exchange below settles two callers racing here.
        if (watch is not null) { return; }
        IChangeSubscription subscription = await settings.SubscribeAsync(SettingChangedAsync, cancellationToken).ConfigureAwait(false);
        // The loser of the race disposes its own subscription, so each change is handled once.
        if (Interlocked.CompareExchange(ref watch, subscription, null) is not null)
        {
            await subscription.DisposeAsync().ConfigureAwait(false);
        }
    }

    private ValueTask SettingChangedAsync(PluginSettingChanged change, CancellationToken cancellationToken)
    {
        // Only the host-wide key counts; a project-scoped value of the same key moves nothing.
        if (!string.Equals(change.Key, "data-store.location", StringComparison.Ordinal)
            || change.Context.ProjectId is not null)
        {
            return ValueTask.CompletedTask;
        }
        lock (gate)
        {
            // Only the chain is extended here; nothing is awaited, so the settings save that
            // raised the change is not held up.
            settingMove = MoveToSettingAsync(settingMove);
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>Waits for the earlier move, then makes the folder the setting says.</summary>
    /// <remarks>The earlier move's failure must not stop this one: it reads
    /// the folders that are live now. It runs off the caller that reported
    /// the change, which stays inside the save it notified.</remarks>
    private async Task MoveToSettingAsync(Task earlier)
    {
        // Yields first, so the move never runs synchronously inside the lock or the notifying
        // save.
        await Task.Yield();
        // A failed earlier move is ignored; this one compares against the folders live now.
        await earlier.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        string? current = null;
        try
        {
            current = await ReadLocationAsync().ConfigureAwait(false);
            string? configured = await settings.ReadDataStoreLocationAsync().ConfigureAwait(false);
            if (Same(RootOf(current), RootOf(configured))) { return; }
            logger.Information("The data store location setting names {Configured}; the data store moves there from {Root}", RootOf(configured), RootOf(current));
            // Goes through the full move with its own work stop, unlike the startup reconcile.
            DataStoreMoveResult moved = await MoveAsync(configured).ConfigureAwait(false);
            // Refusals, unlike exceptions, arrive as a result and are logged here.
            if (moved is not null && !moved.Moved)
            {
                logger.Error("The data store did not move to {Target}; it stays at {Root}: {Problem}", RootOf(configured), RootOf(current), moved.Problem);
            }
        }
        catch (InvalidOperationException problem)
        {
            // A value the settings file would also refuse on its next load:
            // the move keeps the root in use and says why, instead of moving
            // the data to somewhere the next start cannot use.
            Publish(current, null, 0, 0, problem.Message);
            logger.Error(problem, "The data store location setting cannot be used; the data store stays at {Root}", RootOf(current));
        }
        catch (Exception problem)
        {
            // The host keeps running with the folder it already had.
            logger.Error(problem, "The data store did not move after its location setting changed; it stays at {Root}", RootOf(current));
        }
    }
}
