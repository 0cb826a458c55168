using System.Diagnostics;
using System.Globalization;
using Taldenix.LocalServices;

namespace Taldenix.PostgreSQL.Inline;

/// <summary>
/// Opens a store's cluster for the PostgreSQL the store records, creating or converting
/// it when the record asks for that. Every failure becomes a
/// <see cref="PostgreSqlInlineException"/> whose error is dispatchable: a bad store is
/// <see cref="PostgreSqlErrorKind.StartFailed"/> and a failed 17-to-18 conversion is
/// <see cref="PostgreSqlErrorKind.UpgradeFailed"/>.
/// </summary>
/// <param name="engine">Runs the bundled programs.</param>
/// <param name="files">The local file system the records and directories live in.</param>
/// <param name="storePath">The fixed store directory.</param>
/// <param name="storeId">The store's identity, written once and never changed.</param>
/// <param name="runtimes">The bundled PostgreSQL 18 and 17 programs.</param>
/// <remarks>
/// Recovery runs before anything else and decides from the records alone: an operation
/// whose candidate is the committed generation finishes by removing the replaced source,
/// otherwise the candidate is discarded and the source, when present, stays committed.
/// Committing publishes the current record after the candidate's postmaster is running.
/// </remarks>
internal sealed class ClusterTransaction
{
    private readonly ClusterEngine engine;

    /// <summary>
    /// Gets the local file system the store lives in.
    /// </summary>
    private readonly ServiceFileSystem files;

    private readonly string storePath;
    private readonly Guid storeId;

    /// <summary>
    /// Gets the bundled PostgreSQL 18 and 17 programs.
    /// </summary>
    private readonly NativeRuntimes runtimes;

    internal ClusterTransaction(
        IInlinePlatform platform,
        string storePath,
        Guid storeId,
        NativeRuntimes runtimes)
        : this(new ClusterEngine(platform), platform.Files, storePath, storeId, runtimes)
    {
    }

    internal ClusterTransaction(
        ClusterEngine engine,
        ServiceFileSystem files,
        string storePath,
        Guid storeId,
        NativeRuntimes runtimes)
    {
        this.engine = engine;
        this.files = files;
        this.storePath = storePath;
        this.storeId = storeId;
        this.runtimes = runtimes;
    }

    /// <summary>
    /// Recovers, then opens the committed cluster, creating one when none exists.
    /// </summary>
    /// <param name="token">Cancels the work.</param>
    /// <returns>The postmaster serving the committed generation.</returns>
    /// <exception cref="PostgreSqlInlineException">
    /// The store cannot be opened: its identity does not match, a cluster directory exists
    /// without an identity record, recovery, initialization or the committed generation's
    /// postmaster cannot start, or a conversion fails before it commits. A failed
    /// conversion is <see cref="PostgreSqlErrorKind.UpgradeFailed"/>.
    /// </exception>
    internal async Task<RunningPostmaster> OpenAsync(CancellationToken token)
    {
        using ClusterStore store = ClusterStore.Open(files, storePath);
        // Both records are read before anything changes, so the identity check below covers a
        // stray operation as well as a stray current record.
        CurrentCluster? current = store.ReadCurrent();
        ClusterOperation? operation = store.ReadOperation();
        // A record carrying another store's identity stops the open before recovery, so no
        // directory belonging to that store is stopped or removed.
        if ((current != null && current.StoreId != storeId) ||
            (operation != null && operation.StoreId != storeId))
        {
            throw StartFailed(
                "store identity check",
                "the store's records belong to another store identity, so nothing was opened or replaced");
        }

        if (operation != null)
        {
            // Recovery comes first so that every branch below sees at most one committed
            // generation and no pending operation.
            current = await RecoverAsync(store, current, operation, token).ConfigureAwait(false);
        }

        if (current == null)
        {
            // With no current record but leftover cluster directories, initializing would put a
            // second cluster beside data nobody accounts for, so the open refuses.
            if (store.HasClusterDirectories())
            {
                throw StartFailed(
                    "initdb",
                    "a cluster directory exists without an identity record, so nothing " +
                    "was initialized or replaced");
            }

            return await InitializeAsync(store, token).ConfigureAwait(false);
        }

        // Only majors 18 and 17 open; anything else, older or newer, fails as an upgrade failure
        // without touching the directory.
        if (current.Major == NativeRuntimes.CurrentMajor)
        {
            return await StartCommittedAsync(store, current, token).ConfigureAwait(false);
        }

        if (current.Major == NativeRuntimes.PreviousMajor)
        {
            return await UpgradeAsync(store, current, token).ConfigureAwait(false);
        }

        throw UpgradeFailed(
            current.Major,
            $"only a PostgreSQL {NativeRuntimes.PreviousMajor} cluster converts to {NativeRuntimes.CurrentMajor}");
    }

    /// <summary>
    /// Restarts the committed 18 generation according to the current record.
    /// </summary>
    /// <param name="token">Cancels the start.</param>
    /// <returns>The postmaster serving the committed generation.</returns>
    /// <exception cref="PostgreSqlInlineException">
    /// No generation is committed, the committed generation is not 18, or it cannot start.
    /// </exception>
    internal async Task<RunningPostmaster> RestartAsync(CancellationToken token)
    {
        using ClusterStore store = ClusterStore.Open(files, storePath);
        // Restart never recovers or initializes; it only starts what the current record already
        // names.
        CurrentCluster current = store.ReadCurrent()
            ?? throw StartFailed(
                "postmaster start",
                "the store has no committed cluster to restart");
        if (current.Major != NativeRuntimes.CurrentMajor)
        {
            throw StartFailed(
                "postmaster start",
                $"the committed cluster is PostgreSQL {current.Major}, not {NativeRuntimes.CurrentMajor}");
        }

        return await StartCommittedAsync(store, current, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Finishes or discards a cluster change left behind by a crash, from the records.
    /// </summary>
    /// <remarks>
    /// A current generation of <c>operation.Candidate</c> means the change committed, so
    /// only the replaced source generation is stopped and removed. Any other current
    /// generation, or no current generation at all, means the commit never published:
    /// the candidate is stopped and removed, and the source, when there is one, is still
    /// whole and wins. The staging directory goes either way, and the operation is
    /// removed last, so a crashed cleanup finishes on the next start.
    /// </remarks>
    /// <param name="store">The opened store.</param>
    /// <param name="current">The committed generation, or null.</param>
    /// <param name="operation">The recorded change.</param>
    /// <param name="token">Cancels the stops.</param>
    /// <returns>The committed generation after recovery.</returns>
    /// <exception cref="PostgreSqlInlineException">
    /// A postmaster cannot be stopped or a leftover directory cannot be removed.
    /// </exception>
    private async Task<CurrentCluster?> RecoverAsync(
        ClusterStore store,
        CurrentCluster? current,
        ClusterOperation operation,
        CancellationToken token)
    {
        string candidate = store.ClusterDirectory(operation.Candidate);
        string? source = operation.Source is { } sourceGeneration
            ? store.ClusterDirectory(sourceGeneration)
            : null;
        string staging = store.StagingDirectory(operation.Candidate);
        // A committed candidate means the current record was published, which happens only after
        // the candidate's postmaster ran, so the candidate is whole and the source is the stale
        // side.
        bool committedCandidate = current != null && current.Generation == operation.Candidate;

        try
        {
            if (committedCandidate)
            {
                if (source != null)
                {
                    // A leftover postmaster may still hold the source directory, so it is stopped
                    // before the directory is removed.
                    await engine.CleanOrphanAsync(source, token).ConfigureAwait(false);
                    engine.RemoveDirectory(source);
                }
            }
            else
            {
                // Both directories are cleaned of orphans even though only the candidate is
                // removed, because a crashed conversion may have left a server running on the
                // source.
                await engine.CleanOrphanAsync(candidate, token).ConfigureAwait(false);
                if (source != null)
                {
                    await engine.CleanOrphanAsync(source, token).ConfigureAwait(false);
                }

                engine.RemoveDirectory(candidate);
            }

            // Staging only exists for upgrades; removing it after an initialization is expected to
            // find nothing.
            engine.RemoveDirectory(staging);
            // The operation is removed last, so a crash anywhere above leaves the record in place
            // and the next open repeats the same, repeatable steps.
            store.RemoveOperation();
        }
        catch (ClusterToolException error)
        {
            throw StartFailed(error.Stage, error.Message, error);
        }

        return current;
    }

    /// <summary>
    /// Creates, starts and commits a fresh generation.
    /// </summary>
    /// <param name="store">The opened store.</param>
    /// <param name="token">Cancels the start.</param>
    /// <returns>The postmaster serving the fresh cluster.</returns>
    /// <remarks>
    /// The operation is published before the directory exists. A failure before the
    /// commit removes the directory and the operation; a failed commit stops the
    /// postmaster before the error propagates.
    /// </remarks>
    /// <exception cref="PostgreSqlInlineException">
    /// The cluster cannot be created or started.
    /// </exception>
    /// <exception cref="Exception">
    /// The commit's own cancellation or unexpected failure.
    /// </exception>
    private async Task<RunningPostmaster> InitializeAsync(ClusterStore store, CancellationToken token)
    {
        Guid generation = Guid.NewGuid();
        string directory = store.ClusterDirectory(generation);
        // The operation is published before the directory exists, so a crash never leaves a
        // cluster directory that recovery cannot account for. Source is null because there is
        // nothing to fall back to.
        store.PublishOperation(new ClusterOperation(
            ClusterOperationKind.Initialize,
            storeId,
            default,
            generation,
            NativeRuntimes.CurrentMajor));
        // Cleanup keys on this flag: once the current record is published, the new generation must
        // not be deleted even if a later step throws.
        bool committed = false;
        try
        {
            await engine.InitializeAsync(runtimes.Current, directory, token).ConfigureAwait(false);
            RunningPostmaster running = await engine.StartAsync(
                runtimes.Current,
                directory,
                token).ConfigureAwait(false);
            // The record is published only after the postmaster starts, so a committed generation
            // has been shown to start at least once.
            committed = await CommitAsync(store, running, generation).ConfigureAwait(false);
            // Failing to remove the operation record after the commit is traced rather than
            // failing the start; the next open's recovery sees the candidate committed and just
            // removes the record.
            FinishCleanup(store, () => store.RemoveOperation());
            return running;
        }
        catch (Exception error) when (!committed)
        {
            // Nothing committed, so the fresh directory and its record go, and the store returns
            // to having no cluster.
            engine.RemoveDirectory(directory);
            store.RemoveOperation();
            if (error is ClusterToolException tool)
            {
                throw StartFailed(tool.Stage, tool.Message, tool);
            }

            // Errors other than tool failures, such as cancellation, keep their own type after the
            // cleanup.
            throw;
        }
    }

    /// <summary>
    /// Starts the committed generation and checks its recorded major against its files.
    /// </summary>
    /// <param name="store">The opened store.</param>
    /// <param name="current">The committed generation.</param>
    /// <param name="token">Cancels the start.</param>
    /// <returns>The running postmaster.</returns>
    /// <exception cref="PostgreSqlInlineException">
    /// <c>PG_VERSION</c> does not agree with <c>current.json</c>, an orphan holder of the
    /// lock file cannot be stopped, or the postmaster cannot start.
    /// </exception>
    private async Task<RunningPostmaster> StartCommittedAsync(
        ClusterStore store,
        CurrentCluster current,
        CancellationToken token)
    {
        string directory = store.ClusterDirectory(current.Generation);
        string pgVersion = Path.Combine(directory, "PG_VERSION");
        // A missing PG_VERSION reads as empty, which never equals a major number, so a hollow
        // directory fails here instead of at the postmaster.
        string version = File.Exists(pgVersion) ? File.ReadAllText(pgVersion).Trim() : "";
        // This guards against a current record that names a major the files do not hold; for
        // example, a record of 18 over files saying 17 is refused instead of being started by the
        // 18 programs.
        if (!string.Equals(version, current.Major.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
        {
            throw StartFailed(
                "postmaster start",
                $"{pgVersion} says '{version}' but current.json records PostgreSQL {current.Major}");
        }

        try
        {
            // A postmaster left behind by an earlier crash may still hold the lock file, so it is
            // stopped before the new start.
            await engine.CleanOrphanAsync(directory, token).ConfigureAwait(false);
            return await engine.StartAsync(runtimes.Current, directory, token).ConfigureAwait(false);
        }
        catch (ClusterToolException error)
        {
            throw StartFailed(error.Stage, error.Message, error);
        }
    }

    /// <summary>
    /// Converts the committed 17 cluster into a new 18 generation and commits it.
    /// </summary>
    /// <param name="store">The opened store.</param>
    /// <param name="current">The committed 17 generation.</param>
    /// <param name="token">Cancels the conversion.</param>
    /// <returns>The running 18 postmaster.</returns>
    /// <exception cref="PostgreSqlInlineException">
    /// An orphan holder of the source cluster cannot be stopped, or the conversion fails
    /// before it commits, with a payload naming the stage; the commit point is the
    /// current record's publication, so a failure there stops the postmaster before the
    /// error propagates.
    /// </exception>
    /// <remarks>
    /// A failure before the commit stops whatever still runs in either directory and
    /// discards the candidate, leaving the 17 cluster committed and unchanged.
    /// </remarks>
    private async Task<RunningPostmaster> UpgradeAsync(
        ClusterStore store,
        CurrentCluster current,
        CancellationToken token)
    {
        string source = store.ClusterDirectory(current.Generation);
        try
        {
            // The source must not be served while it is converted, so any orphan postmaster on it
            // is stopped before the operation is published. A failure here has changed nothing, so
            // it is a start failure, not an upgrade failure.
            await engine.CleanOrphanAsync(source, token).ConfigureAwait(false);
        }
        catch (ClusterToolException error)
        {
            throw StartFailed(error.Stage, error.Message, error);
        }

        Guid generation = Guid.NewGuid();
        string candidate = store.ClusterDirectory(generation);
        string staging = store.StagingDirectory(generation);
        // As with initialization, the record is published before the candidate or staging
        // directory exists, and it names the 17 generation as the source that recovery keeps.
        store.PublishOperation(new ClusterOperation(
            ClusterOperationKind.Upgrade,
            storeId,
            current.Generation,
            generation,
            NativeRuntimes.CurrentMajor));
        bool committed = false;
        try
        {
            await engine.InitializeAsync(runtimes.Current, candidate, token).ConfigureAwait(false);
            // The staging directory is created only after initdb succeeds, but the failure path
            // removes it whether or not it exists.
            Directory.CreateDirectory(staging);
            // Conversion needs both majors' programs: the previous one reads the source cluster
            // and the current one writes the candidate.
            await engine.ConvertAsync(runtimes.Previous, runtimes.Current, source, candidate, staging, token)
                .ConfigureAwait(false);

            RunningPostmaster running = await engine.StartAsync(runtimes.Current, candidate, token)
                .ConfigureAwait(false);
            committed = await CommitAsync(store, running, generation).ConfigureAwait(false);
            FinishCleanup(store, () =>
            {
                // Removing the 17 source only after the commit keeps at least one whole committed
                // generation on disk at every moment.
                engine.RemoveDirectory(source);
                engine.RemoveDirectory(staging);
                store.RemoveOperation();
            });
            return running;
        }
        catch (Exception error) when (!committed)
        {
            try
            {
                // Cleanup uses no token, so a cancelled conversion still stops the servers it
                // started before their directories are removed.
                await engine.CleanOrphanAsync(candidate, CancellationToken.None).ConfigureAwait(false);
                await engine.CleanOrphanAsync(source, CancellationToken.None).ConfigureAwait(false);
            }
            catch (ClusterToolException leftover)
            {
                // A leftover process is only traced so that the original conversion error, not the
                // cleanup one, reaches the caller.
                Trace.TraceError($"PostgreSQL conversion cleanup left a process: {leftover.Message}");
            }

            // The source directory is never removed on this path, so the 17 cluster stays
            // committed exactly as it was.
            engine.RemoveDirectory(candidate);
            engine.RemoveDirectory(staging);
            store.RemoveOperation();
            if (error is ClusterToolException tool)
            {
                throw UpgradeFailed(current.Major, tool.Stage + ": " + tool.Message, tool);
            }

            throw;
        }
    }

    /// <summary>
    /// Publishes a current record, stopping the postmaster when it cannot.
    /// </summary>
    /// <param name="store">The opened store.</param>
    /// <param name="running">The postmaster serving the generation being committed.</param>
    /// <param name="generation">The committed generation.</param>
    /// <returns>Whether the record is published; callers key cleanup on it.</returns>
    /// <remarks>
    /// A postmaster without its record would otherwise run beside the abandoning
    /// start, so the stop precedes the propagation.
    /// </remarks>
    private async Task<bool> CommitAsync(ClusterStore store, RunningPostmaster running, Guid generation)
    {
        try
        {
            store.PublishCurrent(new CurrentCluster(storeId, generation, NativeRuntimes.CurrentMajor));
        }
        catch
        {
            // Without this stop, the caller's rollback would remove a directory under a running
            // postmaster that no record names.
            await running.StopAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        return true;
    }

    /// <summary>
    /// Runs a start's cleanup step after the commit.
    /// </summary>
    /// <param name="store">The opened store, named in the trace message.</param>
    /// <param name="cleanup">The removal to run.</param>
    /// <remarks>
    /// The commit is already durable when this runs, so an <see cref="IOException"/>
    /// or an <see cref="UnauthorizedAccessException"/> left behind is reported rather than
    /// turned into a failed start; the next start finishes the operation's removals.
    /// </remarks>
    private static void FinishCleanup(ClusterStore store, Action cleanup)
    {
        try
        {
            // Only IO and access errors are downgraded to a trace; any other exception escapes
            // even though the commit has already happened.
            cleanup();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Trace.TraceError(
                $"PostgreSQL committed its cluster in {store.Path} but could not " +
                $"finish the operation's cleanup; the next start finishes it. {error}");
        }
    }

    /// <summary>
    /// Builds the start failure, preserving the cause.
    /// </summary>
    private static PostgreSqlInlineException StartFailed(string stage, string reason, Exception? cause = null) =>
        InlineProcesses.StartFailed(stage, reason, cause);

    /// <summary>
    /// Builds the upgrade failure, preserving the underlying cause.
    /// </summary>
    private static PostgreSqlInlineException UpgradeFailed(int oldMajor, string reason, Exception? cause = null) =>
        new(
            new PostgreSqlError(
                PostgreSqlErrorKind.UpgradeFailed,
                $"PostgreSQL {oldMajor} to {NativeRuntimes.CurrentMajor} conversion failed. " +
                $"The original data is unchanged: {reason}."),
            cause);
}
