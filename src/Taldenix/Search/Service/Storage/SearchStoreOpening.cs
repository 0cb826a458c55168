/*
 * Opens a search store generation in two steps over state shared by one instance. PrepareAsync
 * reads the owner's published root state, probes the on-disk image, and then reuses the committed
 * generation, copies it, imports a legacy store or creates a new root, starts a PostgreSQL store
 * there and runs initialization. CommitAsync stamps the store's identity row and publishes a new
 * root record through the owner, so it needs a completed PrepareAsync. AbortAsync and DisposeAsync
 * block later commits, stop the database and delete an unpublished generation. A single-permit
 * semaphore serializes the three transitions, and each stage writes a timing trace line.
 */
namespace Taldenix.Search.Service.Storage;

using System.Data.Common;
using System.Diagnostics;
using System.Text.Json;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Taldenix.PostgreSQL.Inline;
using Taldenix.Search.Contracts;
using Microsoft.EntityFrameworkCore;
using Npgsql;

/// <summary>One preparation and its committed outcome.</summary>
internal sealed class SearchStoreOpening : IAsyncDisposable
{
    /// <summary>
    /// Supplies the store id, attempt id and build digest used in validation, receipt stamps and
    /// timing lines.
    /// </summary>
    private readonly ServiceStart start;
    private readonly IServiceOwner owner;
    /// <summary>
    /// One permit, so PrepareAsync, CommitAsync and AbortAsync never overlap on the fields below.
    /// </summary>
    private readonly SemaphoreSlim transition = new(1, 1);
    /// <summary>
    /// Raw root-state bytes last read from or published to the owner; null when the owner returned
    /// none.
    /// </summary>
    private ReadOnlyMemory<byte>? state;
    /// <summary>
    /// Parsed form of state, kept in step with it; null when no state exists.
    /// </summary>
    private SearchStoreRootState? committedRoot;
    /// <summary>
    /// Written with Volatile.Write once the store starts, and swapped to null with
    /// Interlocked.Exchange in DisposeAsync.
    /// </summary>
    private PostgreSqlStore? database;
    /// <summary>
    /// Path of the generation in use, relative to the owner's StorePath.
    /// </summary>
    private string? root;
    /// <summary>
    /// True only while this opening holds a generation it created and has not yet committed; it is
    /// passed into each connection target.
    /// </summary>
    private bool prepared;
    /// <summary>
    /// The first accepted request; any later PrepareAsync call must match it.
    /// </summary>
    private SearchStoreOpenRequest? request;
    /// <summary>
    /// Set by AbortAsync only while no receipt exists, and makes CommitAsync fail with
    /// OperationMismatch.
    /// </summary>
    private bool aborted;
    private MemoryDbContextFactory? factory;


    public SearchStoreOpening(ServiceStart start, IServiceOwner owner)
    {
        this.start = start;
        this.owner = owner;
        // Stays Unknown with an empty operation id until the first probe replaces it.
        Evidence = SearchStoreIdentity.Unknown(Guid.Empty);
    }
    internal SearchStoreOpenReceipt? Receipt { get; private set; }

    internal SearchStoreEvidence Evidence { get; private set; }

    /// <summary>
    /// Built once; its delegate throws InvalidOperationException until PrepareAsync has started a
    /// database, and otherwise pairs the store's data source with the current prepared flag.
    /// </summary>
    internal IDbContextFactory<MemoryDbContext> Contexts => this.factory ??= new(() =>
    {
        PostgreSqlStore? opened = Volatile.Read(ref this.database);
        if (opened is null) throw new InvalidOperationException("The opening has not prepared its database.");
        return new MemoryDbContextFactory.ConnectionTarget(() => opened.DataSource, Volatile.Read(ref this.prepared));
    });

    internal TimeSpan PreparationDuration { get; private set; }

    internal TimeSpan MigrationDuration { get; private set; }

    /// <summary>
    /// A null read leaves both state and committedRoot null, which later counts as having no
    /// committed generation.
    /// </summary>
    internal async Task LoadStateAsync(CancellationToken cancellationToken)
    {
        this.state = await this.owner.ReadStoreStateAsync(cancellationToken).ConfigureAwait(false);
        this.committedRoot = this.state is { } bytes ? SearchStoreIdentity.ParseRoot(bytes) : null;
    }

    internal async Task PrepareAsync(SearchStoreOpenRequest incoming, CancellationToken cancellationToken)
    {
        // The reader schema is validated before the semaphore is taken, so a bad schema fails
        // without waiting and without timing records.
        incoming = incoming with { ReaderSchema = this.ValidateReader(incoming.ReaderSchema) };
        long started = Stopwatch.GetTimestamp();
        // These flags let the outer finally emit a not-run record for stages never reached, so
        // once the semaphore is held every call yields exactly one read_observe_copy and one
        // migration metric.
        bool observeStartedRecorded = false;
        bool migrationStarted = false;
        await this.transition.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A repeat with an equal request returns at once and a different one is rejected.
            // Because request is stored before the work below, a repeat after a failed preparation
            // also returns here.
            if (this.request is not null)
            {
                if (!SearchStoreIdentity.SameRequest(this.request, incoming))
                    throw new ServiceProtocolException(ServiceErrorCode.OperationMismatch);
                return;
            }
            // Requires a non-empty operation id, an expected store id equal to this service's own
            // when one is given, non-blank owner plugin id and version, and a fingerprint accepted
            // by the client-side Digest check.
            if (incoming.OperationId == Guid.Empty || incoming.ExpectedStoreId is { } expected && expected != this.start.StoreId ||
                string.IsNullOrWhiteSpace(incoming.OwnerPluginId) || string.IsNullOrWhiteSpace(incoming.OwnerVersion) || !Client.SearchStoreIdentity.Digest(incoming.OwnerFingerprint))
            {
                throw new ServiceProtocolException(ServiceErrorCode.InvalidRequest);
            }
            this.request = incoming;

            observeStartedRecorded = true;
            long observeStarted = Stopwatch.GetTimestamp();
            bool observeCompleted = false;
            string observeDisposition = "new-root";
            bool copyImage = false;
            bool legacyImage = false;
            bool reuse;
            try
            {
                // The probe runs after request is stored, so it carries the expected store id,
                // before-image fingerprint and reader schema.
                await this.LoadStateAsync(cancellationToken).ConfigureAwait(false);
                this.Evidence = this.Probe(incoming.OperationId);
                if (this.Evidence.Kind == SearchStoreImageKind.Unknown)
                    throw new ServiceProtocolException(new ServiceError(ServiceErrorCode.InvalidRequest, Guid.NewGuid(), this.Evidence.Message));
                bool missingImage = this.Evidence.Kind == SearchStoreImageKind.Missing;
                legacyImage = this.Evidence.Kind == SearchStoreImageKind.Legacy;
                if (legacyImage && !incoming.ImportLegacyStore)
                    throw new ServiceProtocolException(new ServiceError(ServiceErrorCode.InvalidRequest, Guid.NewGuid(), "memory-import-required: run scripts/memory-postgresql-import.sh with the harness quit"));
                // A missing image is only acceptable for a first open with no expected store id,
                // which gets a new root.
                if (missingImage && incoming.ExpectedStoreId is not null)
                    throw new ServiceProtocolException(new ServiceError(ServiceErrorCode.InvalidRequest, Guid.NewGuid(), "The selected Memory database is missing."));
                bool upgrade = false;
                // Only the upgrade and incomplete-migration results of Compare are used; an image
                // without structure is a schema error.
                if (!missingImage && !legacyImage)
                {
                    (bool imageApplicable, upgrade, bool migrationsIncomplete) =
                        SearchStoreIdentity.Compare(this.Evidence.Structure ?? throw SearchStoreIdentity.SchemaError());
                    if (migrationsIncomplete) throw SearchStoreIdentity.SchemaError();
                }
                // A commit already recorded under this operation id, with matching owner and
                // build, becomes the receipt, so CommitAsync will return it without publishing
                // again.
                if (!missingImage && !legacyImage && this.Evidence.RecordedCommit is { } prior && prior.OperationId == incoming.OperationId)
                {
                    if (!this.Matches(prior, incoming)) throw new ServiceProtocolException(ServiceErrorCode.InvalidRequest);
                    this.Receipt = prior;
                }
                // Reuse needs an existing non-legacy image, no upgrade, a committed Memory engine
                // and a recorded commit whose owner fields and build digest match under any
                // operation id. For example, a changed OwnerVersion fails Matches, which turns
                // reuse into a copy.
                reuse = !missingImage && !legacyImage && !upgrade &&
                    this.committedRoot?.Engine == SearchStoreEngine.Memory &&
                    this.Evidence.RecordedCommit is { } recorded && this.Matches(recorded, incoming);
                // The remaining cases: a legacy image is imported and a missing image gets an
                // empty new root.
                copyImage = !missingImage && !legacyImage && !reuse;
                observeDisposition = reuse ? "reuse" : copyImage ? "copy" : legacyImage ? "import" : "new-root";
                observeCompleted = true;
            }
            finally
            {
                this.RecordTiming("read_observe_copy", Stopwatch.GetElapsedTime(observeStarted), observeCompleted ? "succeeded" : "failed", observeDisposition);
            }

            // Reuse opens the committed root in place; any other case uses a root derived from the
            // operation id.
            this.root = reuse ? this.committedRoot!.RelativeRoot : SearchStoreIdentity.RootFor(incoming.OperationId);
            Volatile.Write(ref this.prepared, !reuse);
            if (copyImage)
            {
                // A copy needs a committed root to copy from; without one it is a schema error.
                string source = this.committedRoot?.RelativeRoot
                    ?? throw SearchStoreIdentity.SchemaError();
                long copyStarted = Stopwatch.GetTimestamp();
                bool copyCompleted = false;
                try
                {
                    await PostgreSqlInline.CopyStoppedAsync(
                        Path.Combine(this.owner.StorePath, source),
                        Path.Combine(this.owner.StorePath, this.root),
                        cancellationToken).ConfigureAwait(false);
                    copyCompleted = true;
                }
                finally { this.RecordTiming("copy", Stopwatch.GetElapsedTime(copyStarted), copyCompleted ? "succeeded" : "failed", "private"); }
            }

            // The database is published before the reuse return so Contexts works for every
            // outcome.
            PostgreSqlStore opened = await PostgreSqlStore.StartAsync(
                Path.Combine(this.owner.StorePath, this.root), cancellationToken).ConfigureAwait(false);
            Volatile.Write(ref this.database, opened);
            // A reused generation skips initialization and import.
            if (reuse) return;

            long migrateStarted = Stopwatch.GetTimestamp();
            migrationStarted = true;
            bool migrated = false;
            try
            {
                // Initializes the new or copied generation for this service's store id through the
                // shared context factory.
                await new SearchStoreInitializer(this.Contexts).InitializeAsync(this.start.StoreId, cancellationToken).ConfigureAwait(false);
                migrated = true;
            }
            finally
            {
                this.MigrationDuration = Stopwatch.GetElapsedTime(migrateStarted);
                this.RecordTiming("migration", this.MigrationDuration, migrated ? "succeeded" : "failed", "private");
            }
            // Only a legacy image continues to the import.
            if (!legacyImage) return;

            TimeSpan? import = null;
            try
            {
                import = await LegacySqliteImport.ImportAsync(
                    Path.Combine(this.owner.StorePath, "memory.sqlite3"), this.database!.DataSource, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // A null duration means the import threw, and it is recorded as failed.
                this.RecordTiming("import", import, import is null ? "failed" : "succeeded", "private");
            }
        }
        finally
        {
            if (!observeStartedRecorded) this.RecordTiming("read_observe_copy", null, "not-run", "not-run");
            if (!migrationStarted) this.RecordTiming("migration", null, "not-run", "not-run");
            // Measured across the whole call, including the time spent waiting for the semaphore.
            this.PreparationDuration = Stopwatch.GetElapsedTime(started);
            this.transition.Release();
        }
    }

    /// <summary>
    /// The memory field's timing contract: one metric per stage, present on
    /// success and failure alike.
    /// </summary>
    internal void RecordTiming(string phase, TimeSpan? elapsed, string status, string disposition, bool nested = false)
    {
        // Milliseconds serialize as null for stages that did not run, and the operation id is
        // empty until a request is accepted.
        try
        {
            Trace.WriteLine("memory_opening_timing " + JsonSerializer.Serialize(new
            {
                phase, milliseconds = elapsed?.TotalMilliseconds,
                operation_id = this.request?.OperationId ?? Guid.Empty,
                attempt_id = this.start.AttemptId, store_id = this.start.StoreId,
                build_digest = this.start.BuildDigest, status, disposition, nested,
            }));
        }
        catch (Exception)
        {
            // Observation only: a broken reporter must never mask Memory's outcome.
        }
    }

    /// <summary>
    /// Compares store id, owner plugin id, version, fingerprint and build digest, but neither
    /// operation id nor attempt id.
    /// </summary>
    private bool Matches(SearchStoreOpenReceipt stamp, SearchStoreOpenRequest incoming) =>
        stamp.StoreId == this.start.StoreId && stamp.OwnerPluginId == incoming.OwnerPluginId &&
        stamp.OwnerVersion == incoming.OwnerVersion && stamp.OwnerFingerprint == incoming.OwnerFingerprint &&
        stamp.ServiceBuildDigest == this.start.BuildDigest;

    /// <summary>
    /// Before any request is accepted, the expected store id, before-image fingerprint and reader
    /// schema passed on are null.
    /// </summary>
    internal SearchStoreEvidence Probe(Guid operation) => this.Probe(new SearchStoreProbeRequest(
        operation, this.request?.ExpectedStoreId, this.request?.BeforeImageFingerprint, this.request) { ReaderSchema = this.request?.ReaderSchema });

    /// <summary>
    /// Validates the reader schema again, then probes against the current state bytes and this
    /// service's store id.
    /// </summary>
    internal SearchStoreEvidence Probe(SearchStoreProbeRequest probe) =>
        SearchStoreIdentity.Probe(this.owner.StorePath, this.state, this.start.StoreId,
            probe with { ReaderSchema = this.ValidateReader(probe.ReaderSchema) });

    /// <summary>
    /// Checks the reader against the build digest and the migrations known to the design-time
    /// context.
    /// </summary>
    internal SearchStoreReaderSchema ValidateReader(SearchStoreReaderSchema reader)
    {
        using MemoryDbContext context = new MemoryDesignContextFactory().CreateDbContext([]);
        return SearchStoreIdentity.ValidateReader(reader, this.start.BuildDigest,
            context.Database.GetMigrations());
    }

    /// <summary>
    /// The running service's own capabilities, for probes that only observe.
    /// Malformed shared metadata is a store fault, not a missing semantic
    /// layer, so it never becomes a stateless answer.
    /// </summary>
    internal static async Task<SearchStoreReaderSchema> ReadOwnReaderAsync(
        ServiceStart start, CancellationToken token)
    {
        try
        {
            // The build's files live under the package cache at builds/ followed by the build
            // digest, with the manifest at its top.
            string payload = Path.Combine(start.PackageCachePath, "builds", start.BuildDigest);
            ServicePackageManifest manifest = ServicePackageManifest.Parse(
                await File.ReadAllBytesAsync(Path.Combine(payload, ".service-package.json"), token)
                    .ConfigureAwait(false));
            SearchStoreReaderSchema reader = await SearchStoreIdentity.ReadCatalogAsync(
                    payload, manifest, start.BuildDigest, token).ConfigureAwait(false);
            using MemoryDbContext context = new MemoryDesignContextFactory().CreateDbContext([]);
            return SearchStoreIdentity.ValidateReader(reader, start.BuildDigest,
                context.Database.GetMigrations());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            throw SearchStoreIdentity.SchemaError();
        }
    }

    /// <summary>Finalizes a prepared image under the service-owned stamp.</summary>
    internal async Task<SearchStoreOpenReceipt> CommitAsync(CancellationToken cancellationToken)
    {
        await this.transition.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Stays null unless publication is attempted, so reuse and mismatch records carry no
            // milliseconds.
            long? committing = null;
            string timingStatus = "not-run", disposition = "not-run";
            try
            {
                // A receipt adopted during preparation or from an earlier commit is returned as
                // is, which makes repeated commits idempotent.
                if (this.Receipt is not null)
                {
                    disposition = "reuse";
                    return this.Receipt;
                }

                if (this.aborted || this.request is null || this.root is null || this.database is null)
                    throw new ServiceProtocolException(ServiceErrorCode.OperationMismatch);

                committing = Stopwatch.GetTimestamp();
                timingStatus = "failed";
                disposition = "publication";

                SearchStoreOpenReceipt stamp = new(
                    this.request.OperationId, this.start.AttemptId, this.start.StoreId,
                    this.request.OwnerPluginId, this.request.OwnerVersion, this.request.OwnerFingerprint,
                    this.start.BuildDigest, true);

                string schema;
                await using (MemoryDbContext context = await this.Contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
                {
                    // SingleAsync requires exactly one identity row; anything else throws and goes
                    // down the recovery path.
                    StoreIdentityRow row = await context.Set<StoreIdentityRow>()
                        .SingleAsync(cancellationToken).ConfigureAwait(false);
                    row.LastOpenOperationId = stamp.OperationId.ToString("D");
                    row.LastOpenAttemptId = stamp.AttemptId.ToString("D");
                    row.LastOpenPluginId = stamp.OwnerPluginId;
                    row.LastOpenPluginVersion = stamp.OwnerVersion;
                    row.LastOpenPackageFingerprint = stamp.OwnerFingerprint;
                    row.LastOpenServiceBuildDigest = stamp.ServiceBuildDigest;
                    await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    // The schema recorded is the greatest applied migration id in ordinal order;
                    // none applied is a schema error.
                    schema = (await context.Database.GetAppliedMigrationsAsync(cancellationToken).ConfigureAwait(false))
                        .Max(StringComparer.Ordinal) ?? throw SearchStoreIdentity.SchemaError();
                }

                // Earlier removals carry forward, and a replaced root is appended. For example,
                // committed root A and new root B add A tagged with this operation id, while a
                // reused root adds nothing.
                List<SearchStoreRootRemoval> removals = [.. this.committedRoot?.Removals ?? []];
                if (this.committedRoot?.RelativeRoot is { } previous && previous != this.root)
                {
                    // The superseded root is recorded for removal.
                    removals.Add(new(previous, this.request.OperationId));
                }
                SearchStoreRootState record = new(
                    1, this.start.StoreId, SearchStoreEngine.Memory,
                    this.root, schema, stamp, removals);
                byte[] payload = SearchStoreIdentity.SerializeRoot(record);

                // Publication is the point of no return.
                cancellationToken.ThrowIfCancellationRequested();
                await this.owner.PublishStoreStateAsync(payload, CancellationToken.None).ConfigureAwait(false);

                // Local state changes only after the publish returns, so a failed publish leaves
                // it unchanged.
                this.state = payload;
                this.committedRoot = record;
                // The generation is now the committed one, so connection targets no longer mark it
                // as prepared.
                Volatile.Write(ref this.prepared, false);
                this.Receipt = stamp;
                this.Evidence = this.Probe(this.request.OperationId);
                timingStatus = "succeeded";
                return stamp;
            }
            catch
            {
                // A lost response may actually have committed: resolve that by
                // reading the last published state rather than guessing.
                try { await this.LoadStateAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
                // Without a request, the probe uses an empty operation id and no recorded commit
                // can match the check below.
                SearchStoreEvidence evidence = this.Probe(this.request?.OperationId ?? Guid.Empty);
                // Success is claimed only when the published commit carries this operation id and
                // matches the owner and build.
                if (evidence.RecordedCommit is { } prior && this.request is { } current && prior.OperationId == current.OperationId && this.Matches(prior, current))
                {
                    Volatile.Write(ref this.prepared, false);
                    this.Receipt = prior;
                    this.Evidence = evidence;
                    timingStatus = "succeeded";
                    disposition = "recovered";
                    return prior;
                }

                this.Evidence = evidence;
                // Other failures rethrow the original exception after refreshing Evidence.
                throw;
            }
            finally
            {
                // Written once per call after the semaphore is taken, including the reuse return
                // and the recovery path.
                this.RecordTiming("commit", committing is { } began ? Stopwatch.GetElapsedTime(began) : null, timingStatus, disposition);
            }
        }
        finally
        {
            this.transition.Release();
        }
    }

    /// <summary>Marks an unpublished opening as aborted.</summary>
    internal async Task AbortAsync(CancellationToken cancellationToken)
    {
        await this.transition.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // After a receipt exists, abort changes nothing, so disposing a committed opening
            // keeps its generation.
            if (this.Receipt is null) this.aborted = true;
        }
        finally
        {
            this.transition.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Aborting first blocks any later commit before the database is stopped.
        await this.AbortAsync(CancellationToken.None).ConfigureAwait(false);
        PostgreSqlStore? opened = Interlocked.Exchange(ref this.database, null);
        if (opened is not null) await opened.DisposeAsync().ConfigureAwait(false);

        // A failed preparation removes the generation it created unless the committed root names that same path.
        if (this.Receipt is null && this.root is not null &&
            this.root == SearchStoreIdentity.RootFor(this.request?.OperationId ?? Guid.Empty) &&
            this.committedRoot?.RelativeRoot != this.root)
        {
            try { Directory.Delete(Path.Combine(this.owner.StorePath, this.root), recursive: true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only the exception type name is logged, and disposal still completes.
                Trace.TraceWarning("The private Memory opening root could not be removed ({0}).",
                    exception.GetType().Name);
            }
        }
    }
}
