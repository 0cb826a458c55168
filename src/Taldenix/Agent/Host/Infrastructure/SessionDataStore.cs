using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// The session store's provider of data operations: the owned database's rows exported in the
/// session export format, and imported into a private copy that is checked for integrity and
/// references before it replaces the database.
/// </summary>
internal sealed class SessionDataStore : ICoreDataStore {
    public SessionDataStore(
        SessionDatabase database,
        IDbContextFactory<AgentDbContext> contexts,
        TimeProvider time,
        IInferencePayloadCodec codec,
        ILogger logger) {
        this.database = database;
        this.contexts = contexts;
        this.time = time;
        this.codec = codec;
        this.logger = logger.ForContext(Serilog.Core.Constants.SourceContextPropertyName, "Taldenix.Agent.Host.SessionStore");
    }

    public string Format => FormatId;

    public int FormatVersion => 2;

    public async ValueTask<CoreDataStoreState> ExportAsync(
        Stream destination,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(destination);
        var location = await database.LocateAsync(null, cancellationToken).ConfigureAwait(false);
        logger.Information("Exporting the session database at {Directory}", location);
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The same transaction as the rows, so a revision commit cannot advance the state while
        // the rows are being read.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var (revisions, _) = await SessionSchema.ReadAsync(context, cancellationToken).ConfigureAwait(false);
        // An instance that has never committed a revision is exported at state "".
        var revision = revisions.Count == 0 ? string.Empty : revisions[^1];
        await SessionExportFormat.WriteAsync(
                destination,
                new CoreDataStoreState(location, revision),
                time.GetUtcNow(),
                (type, token) => Rows(context, type, token),
                codec,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
        logger.Information("Exported the session database at {Directory}, revision {Revision}", location, revision);
        return new CoreDataStoreState(location, revision);
    }

    public async ValueTask<CoreDataImportResult> ImportAsync(
        CoreDataHandoff handoff,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(handoff);
        // Only a returning handoff may steer an unlocated database back to its source location.
        var location = await database.LocateAsync(handoff.Returning ? handoff.Source.Location : null, cancellationToken).ConfigureAwait(false);
        var destination = database.File;
        // Importing identical data would needlessly replace the live file, so it is skipped.
        if (await KeepsAsync(handoff, location, destination, cancellationToken).ConfigureAwait(false)) {
            logger.Information(
                "The session database at {Directory} already holds operation {Operation}'s data; nothing is imported",
                location,
                handoff.OperationId);
            return CoreDataImportResult.Kept;
        }

        var importing = destination + ImportingSuffix;
        try {
            // Clears leftovers of an earlier failed import so migration starts on an empty copy.
            DataStoreFiles.DeleteSet(importing);
            logger.Information(
                "Importing operation {Operation} into the session database at {Directory}",
                handoff.OperationId,
                location);
            var export = await handoff.OpenExportAsync(cancellationToken).ConfigureAwait(false);
            System.Collections.Immutable.ImmutableDictionary<string, long> counts;
            await using (export.ConfigureAwait(false)) {
                // A private database over its own unpooled connection, so nothing holds the copy
                // open once the context ends.
                await using (var context = new AgentDbContext(
                                 new DbContextOptionsBuilder<AgentDbContext>()
                                     .UseSqlite(
                                         new SqliteConnectionStringBuilder {
                                                 DataSource = importing,
                                                 Pooling = false,
                                                 // Rows are inserted in their writing order, which
                                                 // follows references; checked together afterwards.
                                                 ForeignKeys = false
                                             }.ConnectionString)
                                     .Options)) {
                    // Builds the current schema on the empty copy before any row is inserted.
                    await context.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
                    await using (var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false)) {
                        // Rows flush in batches of a thousand and whenever the entity changes.
                        var pending = 0;
                        Type? entity = null;
                        counts = await SessionExportFormat.ReadAsync(
                                export,
                                async (row, token) => {
                                    // Saved before the entity changes, so earlier types are
                                    // written before the rows that reference them. For example,
                                    // 1,500 rows of one type and 10 of the next save as 1,000, 500
                                    // and then 10.
                                    if (pending > 0 && entity != row.GetType()) {
                                        await context.SaveChangesAsync(token).ConfigureAwait(false);
                                        // Clearing the tracker keeps memory bounded to one batch.
                                        context.ChangeTracker.Clear();
                                        pending = 0;
                                    }

                                    entity = row.GetType();
                                    context.Add(row);
                                    if (++pending == 1000) {
                                        await context.SaveChangesAsync(token).ConfigureAwait(false);
                                        context.ChangeTracker.Clear();
                                        pending = 0;
                                    }
                                },
                                requirePlainText: false,
                                cancellationToken: cancellationToken)
                            .ConfigureAwait(false);
                        // The final partial batch, as ReadAsync leaves it unsaved.
                        if (pending > 0)
                            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }

                    // Run after the commit on the same copy; any broken reference throws before
                    // the live file is touched.
                    await CheckReferencesAsync(context, cancellationToken).ConfigureAwait(false);
                }
            }

            // Checked after the context is disposed, since the unpooled connection has then
            // released the copy.
            var problems = DataStoreFiles.IntegrityProblems(importing);
            if (problems is { Count: > 0 }) {
                throw new InvalidDataException(
                    $"The session database copy {importing} failed its integrity check with {problems.Count} problems, first {problems[0]}.");
            }

            // Reached only after both checks pass; the copy then replaces the live database.
            DataStoreFiles.Copy(importing, destination);
            logger.Information(
                "Imported operation {Operation} into the session database at {Directory}: {Counts}",
                handoff.OperationId,
                location,
                string.Join(", ", counts.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => $"{pair.Key} {pair.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}")));
            return CoreDataImportResult.Imported;
        }
        finally {
            try {
                // A failure to delete is logged rather than thrown so it cannot hide the import's
                // own result or exception.
                DataStoreFiles.DeleteSet(importing);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                logger.Error(exception, "The import database {File} could not be deleted", importing);
            }
        }
    }

    public ValueTask OpenAsync(CancellationToken cancellationToken = default) => new(database.OpenAsync(cancellationToken));

    /// <summary>
    /// Whether an import would do nothing: the destination already holds exactly the data the
    /// handoff carries.
    /// </summary>
    private async Task<bool> KeepsAsync(
        CoreDataHandoff handoff,
        string location,
        string destination,
        CancellationToken cancellationToken) {
        // Data from another location is never treated as already present, even with an equal
        // revision.
        if (!File.Exists(destination) || !string.Equals(location, handoff.Source.Location, StringComparison.Ordinal))
            return false;

        IReadOnlyList<string> applied;
        IReadOnlyList<string> known;
        try {
            await using var context = new AgentDbContext(
                new DbContextOptionsBuilder<AgentDbContext>()
                    .UseSqlite(
                        new SqliteConnectionStringBuilder {
                                DataSource = destination,
                                Mode = SqliteOpenMode.ReadOnly,
                                // No pooled connection keeps the file open afterwards.
                                Pooling = false
                            }.ConnectionString)
                    .Options);
            (applied, known) = await SessionSchema.ReadAsync(context, cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException exception) {
            logger.Warning(exception, "The session database at {File} could not be read; it is replaced from the export", destination);
            // An unreadable destination counts as different, so the import replaces it.
            return false;
        }

        var destinationRevision = applied.Count == 0 ? string.Empty : applied[^1];
        if (!string.Equals(destinationRevision, handoff.Source.Revision, StringComparison.Ordinal))
            return false;

        // A handoff at state "" matches an instance that has never committed a revision; any
        // other revision has to be a known one.
        return handoff.Source.Revision.Length == 0 || known.Contains(handoff.Source.Revision, StringComparer.Ordinal);
    }

    private static IAsyncEnumerable<object> Rows(AgentDbContext context, Type rowType, CancellationToken cancellationToken) =>
        (IAsyncEnumerable<object>)RowsMethod.MakeGenericMethod(rowType).Invoke(null, [context, cancellationToken])!;

    // Reflection over the entity, so the stream never names an entity type by hand.
    private static readonly System.Reflection.MethodInfo RowsMethod = typeof(SessionDataStore)
        .GetMethod(nameof(RowsOf), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

    private static async IAsyncEnumerable<object> RowsOf<TRow>(
        AgentDbContext context,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        where TRow : class {
        // Untracked, so exporting large tables does not keep every row in the context.
        await foreach (var row in context.Set<TRow>().AsNoTracking().AsAsyncEnumerable().WithCancellation(cancellationToken).ConfigureAwait(false))
            yield return row;
    }

    /// <summary>
    /// An entity's name for a table named in an integrity diagnostic, falling back on the
    /// table itself.
    /// </summary>
    private static string EntityOfTable(AgentDbContext context, string table) {
        ArgumentNullException.ThrowIfNull(context);
        foreach (var candidate in SessionExportFormat.Entities) {
            if (string.Equals(context.Model.FindEntityType(candidate.RowType)?.GetTableName(), table, StringComparison.Ordinal))
                return candidate.Name;
        }

        return table;
    }

    /// <summary>
    /// Enforces relationships after the copy instead of inside it: SQLite forbids the
    /// connection-scoped setting inside the transaction that imports under one foreign key set,
    /// and rows are inserted in their writing order, which follows references anyway. A
    /// dangling reference is still corruption, and is refused before the live store is
    /// replaced.
    /// </summary>
    private static async Task CheckReferencesAsync(AgentDbContext context, CancellationToken cancellationToken) {
        var connection = context.Database.GetDbConnection();
        await context.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try {
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA foreign_key_check;";
            var count = 0;
            string? first = null;
            await using (var rows = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)) {
                while (await rows.ReadAsync(cancellationToken).ConfigureAwait(false)) {
                    // The first column of foreign_key_check is the table holding the broken
                    // reference.
                    first ??= rows.GetString(0);
                    count++;
                }
            }

            if (first is not null)
                throw new InvalidDataException($"The imported session data has {count} broken references, first in {EntityOfTable(context, first)}.");
        }
        finally {
            // Closed explicitly because opening it here kept it open beyond EF's own use.
            await context.Database.CloseConnectionAsync().ConfigureAwait(false);
        }
    }

    internal const string FormatId = "taldenix.sessions";
    internal const string ImportingSuffix = ".importing";

    private readonly ILogger logger;
    private readonly SessionDatabase database;
    private readonly IDbContextFactory<AgentDbContext> contexts;
    private readonly TimeProvider time;
    private readonly IInferencePayloadCodec codec;
}
