/*
 * Carries out a data store move from start to end. RunMoveAsync checks and normalizes the target,
 * and the moveRunning flag lets only one move run at a time; MoveCoreAsync then plans and checks
 * the folders, marks the store as moving so new uses wait, waits for current users to drain,
 * releases holders newest first, copies and commits the folders, records the new location and
 * reopens holders oldest first. Any failure in that sequence goes to RollBackAsync. The users,
 * holders, ownersInCall and move flags are read and changed only under useGate.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core;

public sealed partial class DataStoreLocations
{
    /// <summary>
    /// One move at a time for the whole host, whatever ordered it.
    /// </summary>
    private async Task<DataStoreMoveResult> RunMoveAsync(string? target, bool saveSetting, CancellationToken cancellationToken)
    {
        // A relative target is refused before the flag is taken; the location is read only so the
        // refusal can publish where the store still is.
        if (target is not null && !Path.IsPathFullyQualified(target))
        {
            string? relative = await ReadLocationAsync(cancellationToken).ConfigureAwait(false);
            return Refuse(relative, "The data store location must be an absolute folder.");
        }
        // A trailing separator or relative segments are removed here, so "D:\store\" becomes
        // "D:\store"; null keeps the default root.
        target = target is null ? null
            : Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        // Check and set happen under one lock, so a second caller gets a failed result instead of
        // starting a parallel move.
        lock (useGate)
        {
            if (moveRunning) { return new(false, "A data store move is already running."); }
            moveRunning = true;
        }
        // The finally clears the flag even when the move throws, so a failed move never blocks the
        // next one.
        try { return await MoveCoreAsync(target, saveSetting, cancellationToken).ConfigureAwait(false); }
        finally { lock (useGate) { moveRunning = false; } }
    }

    /// <summary>Checks the target, copies the folders and switches to them.</summary>
    private async Task<DataStoreMoveResult> MoveCoreAsync(string? target, bool saveSetting, CancellationToken cancellationToken)
    {
        string? current = await ReadLocationAsync(cancellationToken).ConfigureAwait(false);
        string from = RootOf(current);
        string to = RootOf(target);

        // Same root: nothing is copied, but the location is still committed, so a target equal to
        // the default path, with no location set, becomes a recorded value.
        if (Same(from, to))
        {
            if (saveSetting) { await SaveSettingAsync(target, cancellationToken).ConfigureAwait(false); }
            await CommitAsync(target, cancellationToken).ConfigureAwait(false);
            Publish(target, null, 0, 0, null);
            return new(true, null);
        }
        IReadOnlyList<DataStoreMove.Folder> folders;
        try
        {
            // Planning and checking run before SetMoving, so a refused target leaves uses and
            // holders untouched.
            folders = await PlanAsync(target, cancellationToken).ConfigureAwait(false);
            CheckTarget(from, to, folders);
        }
        catch (Exception problem) when (problem is DataStoreMoveException or IOException or UnauthorizedAccessException)
        {
            // Only these expected failures become a refusal; any other exception leaves the
            // method, and RunMoveAsync's finally still clears the flag.
            return Refuse(current, problem.Message);
        }
        logger.Information("Moving the data store from {Source} to {Target}", from, to);
        // From here new uses and registrations wait on moveEnded, and usersDrained completes once
        // existing users exit.
        SetMoving(true, current);
        // released and reopened record how far the holders got, so a rollback undoes exactly
        // those; committed tells whether the folders were already switched.
        List<Holder> released = [];
        List<Holder> reopened = [];
        bool committed = false;
        try
        {
            Publish(current, "Pausing", 0, 0, null);
            await WaitForUsersAsync(cancellationToken).ConfigureAwait(false);
            Holder[] held;
            // A snapshot under the lock keeps registrations made during the calls from changing
            // this loop.
            lock (useGate) { held = [.. holders]; }
            foreach (Holder holder in Enumerable.Reverse(held))
            {
                // Added before its call, so a holder that fails halfway through releasing is still
                // reopened by the rollback.
                released.Add(holder);
                await CallAsync(holder, release: true, cancellationToken).ConfigureAwait(false);
            }
            Publish(current, "Waiting for open files", 0, 0, null);
            await Task.Run(() => DataStoreMove.WaitUntilUnused(folders, Limit, cancellationToken), cancellationToken).ConfigureAwait(false);

            // Each new folder is ignored under the project folder it sits
            // in, so the copied files stay out of it.
            foreach (DataStoreMove.Folder folder in folders.Where(folder => folder.InWorkingFolder))
            { FeatureDataStore.EnsureIgnored(Path.GetDirectoryName(folder.Target)); }
            long total = DataStoreMove.Size(folders);
            Publish(current, "Copying", 0, total, null);
            // Each progress report publishes the running byte count against the total measured
            // before the copy.
            await Task.Run(() => DataStoreMove.Copy(folders, new Progress(bytes => Publish(current, "Copying", bytes, total, null)), cancellationToken), cancellationToken).ConfigureAwait(false);
            DataStoreMove.Commit(folders);
            // Set only after DataStoreMove.Commit returns, so a failure inside it is rolled back
            // as not committed.
            committed = true;
            // The cached location switches before any holder reopens, so a holder reading the
            // location while reopening gets the new root.
            await CommitAsync(target, cancellationToken).ConfigureAwait(false);
            if (saveSetting) { await SaveSettingAsync(target, cancellationToken).ConfigureAwait(false); }
            Publish(target, "Reopening", total, total, null);
            foreach (Holder holder in Enumerable.Reverse(released))
            {
                await CallAsync(holder, release: false, cancellationToken).ConfigureAwait(false);
                // Added only after a successful call, so a rollback releases again only holders
                // actually open at the new place.
                reopened.Add(holder);
            }
        }
        catch (Exception problem)
        {
            // Move and cancellation messages are kept as they are; others get their type name in
            // front, e.g. "IOException: " followed by the message.
            string reason = problem is DataStoreMoveException or OperationCanceledException
                ? problem.Message
                : problem.GetType().Name + ": " + problem.Message;
            logger.Error(problem, "The data store move from {Source} to {Target} failed; the data store stays at {Source}", from, to, from);
            // The rollback runs before SetMoving(false), so waiting uses resume only once holders
            // are back at the old place.
            await RollBackAsync(folders, current, target, saveSetting, committed, released, reopened).ConfigureAwait(false);
            SetMoving(false, current, reason);
            return new(false, reason);
        }
        // Uses resume and the new location is published before the old copies are deleted.
        SetMoving(false, target);
        // The previous place went out of use on commit.
        try { DataStoreMove.DeleteMoved(folders.Select(folder => folder.Source)); }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            // A failed delete leaves old copies behind but the move still counts as done.
            logger.Warning(problem, "The moved data store folders under {Source} could not be deleted", from);
        }
        logger.Information("The data store moved from {Source} to {Target}", from, to);
        return new(true, null);
    }

    /// <summary>
    /// Backs out of a move that failed: after a commit the old folder is the
    /// one to use again, and each holder is handed its files back in its old
    /// place; one that cannot reopen is turned off rather than left
    /// writing into a folder the others no longer use.
    /// </summary>
    private async Task RollBackAsync(IReadOnlyList<DataStoreMove.Folder> folders, string? current, string? target, bool saveSetting, bool committed, List<Holder> released, List<Holder> reopened)
    {
        if (committed)
        {
            // Holders that already reopened at the new place are released again, newest first,
            // before the folders are undone.
            foreach (Holder holder in Enumerable.Reverse(reopened)) { await TryCallAsync(holder, release: true).ConfigureAwait(false); }
            try
            {
                // CancellationToken.None here lets a cancelled move still be backed out.
                DataStoreMove.Undo(folders);
                await CommitAsync(current, CancellationToken.None).ConfigureAwait(false);
                if (saveSetting) { await SaveSettingAsync(current, CancellationToken.None).ConfigureAwait(false); }
            }
            catch (Exception rollback)
            {
                logger.Error(rollback, "The data store move to {Target} could not be undone; check {Source} and {Target}", RootOf(target), RootOf(current), RootOf(target));
            }
        }
        // Every released holder is reopened, including those released again just above.
        foreach (Holder holder in Enumerable.Reverse(released))
        {
            string? problem = await TryCallAsync(holder, release: false).ConfigureAwait(false);
            // Without Disable, a holder that fails to reopen is only logged by TryCallAsync.
            if (problem is not null && holder.Disable is not null)
            {
                try { await holder.Disable("Its data could not be reopened after a data store move failed: " + problem).ConfigureAwait(false); }
                catch (Exception disable) { logger.Error(disable, "{Owner} could not be turned off after it failed to reopen", holder.Name); }
            }
        }
    }

    /// <summary>Like <see cref="CallAsync"/>, but the failure is the message a rollback reports.</summary>
    private async Task<string?> TryCallAsync(Holder holder, bool release)
    {
        try { await CallAsync(holder, release, CancellationToken.None).ConfigureAwait(false); return null; }
        catch (Exception problem)
        {
            logger.Error(problem, "{Owner} failed to {Step} its data store files during a rollback", holder.Name, release ? "release" : "reopen");
            return problem.Message;
        }
    }

    /// <summary>Releases or reopens one holder's files, within <see cref="Limit"/>.</summary>
    private async Task CallAsync(Holder holder, bool release, CancellationToken cancellationToken)
    {
        // InsideMove is an AsyncLocal, so the value flows into the holder's call, where EnterAsync
        // and HoldAsync pass straight through instead of waiting on this move; because CallAsync
        // is async, it reverts for the caller on return.
        InsideMove.Value = true;
        lock (useGate) { ownersInCall.Add(holder.Owner); }
        try
        {
            using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked token asks the holder to stop after Limit, and WaitAsync below stops
            // waiting after Limit even if the holder ignores it.
            limit.CancelAfter(Limit);
            ValueTask call = release ? holder.Target.ReleaseAsync(limit.Token)
                : holder.Target.ReopenAsync(limit.Token);
            await call.AsTask().WaitAsync(Limit, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception miss) when (miss is TimeoutException || (miss is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A timeout, or the linked token firing while the caller's token is not cancelled,
            // means the holder overran Limit; 30 seconds prints as "30".
            throw new DataStoreMoveException($"{holder.Name} did not {(release ? "release" : "reopen")} its data within {Limit.TotalSeconds:0} seconds.", miss);
        }
        catch (Exception problem) when (problem is not DataStoreMoveException and not OperationCanceledException)
        {
            // Other failures are wrapped with the holder's name; DataStoreMoveException and the
            // caller's cancellation pass through unchanged.
            throw new DataStoreMoveException($"{holder.Name} could not {(release ? "release" : "reopen")} its data: {problem.Message}", problem);
        }
        finally { lock (useGate) { ownersInCall.Remove(holder.Owner); } }
    }

    /// <summary>Everyone using the folder stopped; a user that never stops names itself in the error.</summary>
    private async Task WaitForUsersAsync(CancellationToken cancellationToken)
    {
        Task drained;
        // Read under the lock because SetMoving replaces this source at each move start.
        lock (useGate) { drained = usersDrained.Task; }
        try { await drained.WaitAsync(Limit, cancellationToken).ConfigureAwait(false); }
        catch (TimeoutException problem)
        {
            string stuck;
            // Each user label appears once, sorted, so several uses by one plugin give one name.
            lock (useGate) { stuck = string.Join(", ", users.Values.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)); }
            throw new DataStoreMoveException($"{stuck} still used the data store after {Limit.TotalSeconds:0} seconds.", problem);
        }
    }

    /// <summary>
    /// Refuses a folder that overlaps the current one or already holds data,
    /// and checks that the new folder can be written.
    /// </summary>
    private static void CheckTarget(string from, string to, IReadOnlyList<DataStoreMove.Folder> folders)
    {
        // Checked both ways so either root nested in the other is refused; the separator in Inside
        // keeps "D:\data2" from counting as inside "D:\data".
        if (Inside(to, from) || Inside(from, to))
        {
            throw new DataStoreMoveException($"The folder {to} overlaps the data store at {from}. Choose a folder outside it.");
        }
        foreach (DataStoreMove.Folder folder in folders)
        {
            // An existing empty folder is accepted; only one with entries is refused.
            if (Directory.Exists(folder.Target) && Directory.EnumerateFileSystemEntries(folder.Target).Any())
            {
                throw new DataStoreMoveException($"The folder {folder.Target} already holds data. Choose an empty folder.");
            }
        }
        // Writing and deleting an empty probe file surfaces a permission problem as an exception
        // MoveCoreAsync turns into a refusal.
        Directory.CreateDirectory(to);
        string probe = Path.Combine(to, ".taldenix-move-" + Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(probe, []);
        File.Delete(probe);
    }

    /// <summary>Saves the setting with the move's own value.</summary>
    private async Task SaveSettingAsync(string? value, CancellationToken cancellationToken)
    {
        PluginSettingValues values = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        // A null value clears the key so the default applies.
        if (value is null) { values.Clear("data-store.location"); }
        else { values.Set("data-store.location", value); }
        await settings.SaveAsync(values, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Starting with completed sources lets waits on moveEnded and usersDrained finish at once
    /// before any move.
    /// </summary>
    private static TaskCompletionSource Completed()
    {
        TaskCompletionSource source = new(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }
}
