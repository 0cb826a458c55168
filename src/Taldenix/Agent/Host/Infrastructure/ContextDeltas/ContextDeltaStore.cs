/*
 * Stores inference payloads as chains of context deltas, where each delta links to a parent and
 * keeps only the entries it adds beyond what it keeps from its ancestors. Writes return an
 * identical parent as is, or compare against the parent chain's hashes, then stage new rows on the
 * EF context without saving them. Reads rebuild the entries with a recursive SQLite query and pass
 * them to the codec. Release deletes candidates and their ancestors deepest first, skipping any
 * delta still referenced.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
namespace Taldenix.Agent.Host.Infrastructure.ContextDeltas;
internal sealed class ContextDeltaStore(Serilog.ILogger logger)
{
    internal const int MaxDepth = 256;
    /// <summary>
    /// Walks from the requested delta up through its parents and gives each level the index window
    /// [Lo, Hi) it supplies, with Hi capped at the child's Lo. Example: a child keeping 5 of 8
    /// entries gives 5..7. A parent with KeptEntries 2 and EntryCount 6 gives Lo 2, Hi 5, so 2..4.
    /// A grandparent with 0 and 4 gives 0..1, and Lo 0 stops the recursion.
    /// </summary>
    private const string ChainPrefix = """
WITH RECURSIVE chain(Id, ParentDeltaId, Lo, Hi) AS (
    SELECT Id, ParentDeltaId, KeptEntries, EntryCount FROM context_deltas WHERE Id = $id
    UNION ALL
    SELECT p.Id, p.ParentDeltaId, MIN(p.KeptEntries, c.Lo), MIN(p.EntryCount, c.Lo)
    FROM context_deltas p JOIN chain c ON p.Id = c.ParentDeltaId
    WHERE c.Lo > 0)

""";
    /// <summary>
    /// The windows don't overlap, so each index comes from at most one delta, and ordering by index
    /// yields the merged list.
    /// </summary>
    private const string ChainSuffix = """
FROM chain c JOIN context_delta_entries e
  ON e.DeltaId = c.Id AND e."Index" >= c.Lo AND e."Index" < c.Hi
ORDER BY e."Index";
""";
    /// <summary>
    /// Tags entries with a fixed source context so they group with the session store logs.
    /// </summary>
    private readonly Serilog.ILogger logger = logger.ForContext(Serilog.Core.Constants.SourceContextPropertyName, "Taldenix.Agent.Host.SessionStore", false);
    /// <summary>
    /// Both chain queries share the walk and differ only in the column read: payload bytes for
    /// reads, hashes for writes.
    /// </summary>
    private const string ChainDataQuery = $"{ChainPrefix}SELECT e.\"Index\", e.Data\n{ChainSuffix}";
    private const string ChainHashQuery = $"{ChainPrefix}SELECT e.\"Index\", e.Hash\n{ChainSuffix}";
    /// <summary>
    /// The UNION drops repeats so a shared parent is visited once. The final join drops ids that
    /// have no row, and the Depth ordering puts children before their parents.
    /// </summary>
    private const string AncestorsQuery = """
WITH RECURSIVE candidates(Id) AS (
    SELECT value FROM json_each($ids)
    UNION
    SELECT d.ParentDeltaId FROM context_deltas d JOIN candidates c ON d.Id = c.Id WHERE d.ParentDeltaId IS NOT NULL)
SELECT d.Id FROM context_deltas d JOIN candidates c ON d.Id = c.Id ORDER BY d.Depth DESC;
""";
    /// <summary>
    /// A delta's entries and its row are deleted only while no checkpoint, native checkpoint, fork
    /// boundary or child delta refers to it.
    /// </summary>
    private const string ReleaseStatement = """
DELETE FROM context_delta_entries WHERE DeltaId = $id AND NOT EXISTS (SELECT 1 FROM context_checkpoints WHERE ContextDeltaId = $id)
    AND NOT EXISTS (SELECT 1 FROM native_context_checkpoints WHERE ContextDeltaId = $id)
    AND NOT EXISTS (SELECT 1 FROM fork_boundaries WHERE ContextDeltaId = $id)
    AND NOT EXISTS (SELECT 1 FROM context_deltas WHERE ParentDeltaId = $id);
DELETE FROM context_deltas WHERE Id = $id AND NOT EXISTS (SELECT 1 FROM context_checkpoints WHERE ContextDeltaId = $id)
    AND NOT EXISTS (SELECT 1 FROM native_context_checkpoints WHERE ContextDeltaId = $id)
    AND NOT EXISTS (SELECT 1 FROM fork_boundaries WHERE ContextDeltaId = $id)
    AND NOT EXISTS (SELECT 1 FROM context_deltas WHERE ParentDeltaId = $id);
""";
    /// <summary>
    /// The rows are only added to the context, so the caller must save changes to keep them. A
    /// missing parent throws KeyNotFoundException, and if the codec says the parent matches the
    /// payload, the parent's id is returned.
    /// </summary>
    internal async Task<Guid> WriteAsync(AgentDbContext data, InferencePayload payload, Guid? parentDeltaId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(payload);
        try
        {
            ContextDeltaRow? parent = parentDeltaId is { } parentId
                ? await data.ContextDeltas.AsNoTracking().SingleOrDefaultAsync(row => row.Id == parentId, cancellationToken).ConfigureAwait(false)
                    ?? throw new KeyNotFoundException($"Context delta {parentId:D} does not exist.")
                : null;
            if (parent is not null && ContextDeltaCodec.Matches(parent, payload)) return parent.Id;
            // Parent hashes are fetched only when the codec allows the new delta to retain parent
            // entries.
            List<(int Index, byte[] Hash)> parentChain = ContextDeltaCodec.CanRetain(parent, payload)
                ? await ReadChainAsync(data, parent!.Id, ChainHashQuery, cancellationToken).ConfigureAwait(false)
                : [];
            (ContextDeltaRow row, IReadOnlyList<ContextDeltaEntryRow> entries) =
                ContextDeltaCodec.Create(payload, parent, parentChain);
            data.ContextDeltas.Add(row);
            data.ContextDeltaEntries.AddRange(entries);
            return row.Id;
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not InvalidDataException)
        {
            logger.Error(exception, "Context delta write failed during {Operation} with parent {ParentDeltaId}", "WriteContextDelta", parentDeltaId);
            throw;
        }
    }

    /// <summary>
    /// A missing row and codec-rejected data both surface as InvalidDataException. Damaged has
    /// already logged it, so the outer filter skips that type.
    /// </summary>
    internal async Task<InferencePayload> ReadAsync(AgentDbContext data, Guid deltaId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(data);
        try
        {
            ContextDeltaRow delta = await data.ContextDeltas.AsNoTracking().SingleOrDefaultAsync(row => row.Id == deltaId, cancellationToken).ConfigureAwait(false)
                ?? throw Damaged(deltaId, "ReadContextDelta");
            // A delta with no entries offset skips the chain query.
            List<(int Index, byte[] Bytes)> rows = delta.EntriesOffset is null
                ? []
                : await ReadChainAsync(data, deltaId, ChainDataQuery, cancellationToken).ConfigureAwait(false);
            try
            {
                return ContextDeltaCodec.Read(delta, rows);
            }
            catch (InvalidDataException)
            {
                throw Damaged(deltaId, "ReadContextDelta");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not InvalidDataException)
        {
            logger.Error(exception, "Context delta {DeltaId} could not be read during {Operation}", deltaId, "ReadContextDelta");
            throw;
        }
    }

    /// <summary>
    /// Processing deepest first lets a parent pass the no-child check once its children were
    /// deleted earlier in the loop. A delta that is still referenced stays, and so do its
    /// ancestors.
    /// </summary>
    internal async Task ReleaseAsync(AgentDbContext data, IReadOnlyCollection<Guid> candidateDeltaIds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(candidateDeltaIds);
        if (candidateDeltaIds.Count == 0) return;
        try
        {
            DbConnection connection = await OpenAsync(data, cancellationToken).ConfigureAwait(false);
            List<string> ordered = [];
            await using (DbCommand command = Command(connection, data, AncestorsQuery))
            {
                // Distinct ids go to json_each as a JSON array of text GUIDs.
                AddParameter(command, "$ids", JsonSerializer.Serialize(candidateDeltaIds.Distinct().Select(Text)));
                await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) ordered.Add(reader.GetString(0));
            }
            foreach (string id in ordered)
            {
                await using DbCommand command = Command(connection, data, ReleaseStatement);
                AddParameter(command, "$id", id);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.Error(exception, "Context deltas could not be released during {Operation} for {CandidateCount} candidates", "ReleaseContextDeltas", candidateDeltaIds.Count);
            throw;
        }
    }

    /// <summary>
    /// Returns (index, bytes) pairs in index order, where column 1 is data or hash depending on the
    /// query.
    /// </summary>
    private async Task<List<(int Index, byte[] Bytes)>> ReadChainAsync(AgentDbContext data, Guid deltaId, string query, CancellationToken cancellationToken)
    {
        DbConnection connection = await OpenAsync(data, cancellationToken).ConfigureAwait(false);
        await using DbCommand command = Command(connection, data, query);
        AddParameter(command, "$id", Text(deltaId));
        long started = Stopwatch.GetTimestamp();
        List<(int Index, byte[] Bytes)> rows = [];
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) rows.Add((reader.GetInt32(0), (byte[])reader.GetValue(1)));
        logger.Verbose("Context delta {DeltaId} chain read {EntryCount} entries in {ElapsedMs} ms", deltaId, rows.Count, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        return rows;
    }

    private InvalidDataException Damaged(Guid deltaId, string operation)
    {
        InvalidDataException exception = new($"Context delta {deltaId:D} is damaged.");
        logger.Error(exception, "Context delta {DeltaId} is damaged during {Operation}", deltaId, operation);
        return exception;
    }

    private static async Task<DbConnection> OpenAsync(AgentDbContext data, CancellationToken cancellationToken)
    {
        await data.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return data.Database.GetDbConnection();
    }

    /// <summary>
    /// Attaches the context's current transaction, if there is one, so the raw SQL joins the
    /// caller's transaction.
    /// </summary>
    private static DbCommand Command(DbConnection connection, AgentDbContext data, string text)
    {
        DbCommand command = connection.CreateCommand();
        command.CommandText = text;
        command.Transaction = data.Database.CurrentTransaction?.GetDbTransaction();
        return command;
    }

    private static void AddParameter(DbCommand command, string name, object value)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Raw SQL compares ids as text, so parameters use the uppercase hyphenated form that EF Core's
    /// SQLite provider stores.
    /// </summary>
    private static string Text(Guid id) => id.ToString("D").ToUpperInvariant();
}
