/*
 * Reads persisted session data without changing it: the resumable conversation list, a session's
 * attention evidence, tool-result projections and one owner-scoped tool result. Each method opens
 * its own context from the context factory and disposes it when done, so calls share no state.
 * Queries run without change tracking, and only the attention read runs inside a transaction,
 * which it commits before mapping the row.
 */
using System.Runtime.CompilerServices;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing {
    public async Task<IReadOnlyList<ConversationOwner>> ListResumableAsync(CancellationToken cancellationToken) {
        await using AgentDbContext context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Ordering by Id gives callers a stable sequence, and an empty table yields an empty
        // array.
        return await context.SessionResumes.AsNoTracking()
            .OrderBy(row => row.Id).Select(row => new ConversationOwner(row.Id))
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Returns only already-persisted activity/question facts. No content, no mutation.</summary>
    public async Task<SessionAttentionEvidence?> ObserveAttentionAsync(
        Guid sessionId,
        IReadOnlySet<string> hiddenPluginIds,
        CancellationToken cancellationToken) {
        SessionRowCodec.ValidateId(sessionId);
        ArgumentNullException.ThrowIfNull(hiddenPluginIds);
        // The hidden plugin ids are copied into an array that the attention query receives.
        string[] hidden = hiddenPluginIds.ToArray();
        await using AgentDbContext context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = await BeginReadAsync(context, cancellationToken).ConfigureAwait(false);
        // Sessions whose ActivitySequence is zero or less never match, so a session without
        // recorded activity returns null, as an unknown id does; SingleOrDefault throws if more
        // than one row matches.
        AttentionRow? row = await AttentionQuery(context, context.Sessions.AsNoTracking()
            .Where(row => row.Id == sessionId && row.ActivitySequence > 0), hidden)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        // The commit happens only after the row is read, so a cancelled or failed query leaves the
        // transaction to be disposed uncommitted.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return row is null ? null : new SessionAttentionEvidence(row.Sequence, row.OpenQuestion);
    }

    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<StoredToolProjection>>> LoadToolProjectionsAsync(
        IReadOnlyCollection<Guid> resultIds, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(resultIds);
        await using AgentDbContext context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var resultRows = await context.ToolResults.AsNoTracking()
            .Where(row => resultIds.Contains(row.Id)).Select(row => new ToolProjectionRow(
                row.Id, row.ActivityId, row.ReplayParentCallId, row.ContinuationParentCallId, null, row.PluginId,
                row.SessionId, row.Ordinal, row.Role, row.Value200, row.CorrelationId, row.TransportMessageId, IsCall: false, row.ResultClipped))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Grouping by Id means an id with no stored row is absent from the dictionary rather than
        // mapped to an empty list, and an empty resultIds gives an empty dictionary.
        var byId = new Dictionary<Guid, IReadOnlyList<StoredToolProjection>>();
        foreach (IGrouping<Guid, ToolProjectionRow> group in resultRows.GroupBy(row => row.Id))
            byId[group.Key] = group.Select(row => new StoredToolProjection(row.Id, row.ActivityId, row.ReplayParentCallId, row.ContinuationParentCallId, row.Part, row.PluginId,
                row.SessionId, row.Ordinal, row.Role, row.Value200.ToString(), row.CorrelationId, row.TransportMessageId, row.IsCall, row.ResultClipped)).ToArray();
        return byId;
    }

    public async Task<StoredToolResult?> TryLoadToolResultAsync(Guid resultId, ConversationOwner owner, CancellationToken cancellationToken) {
        await using AgentDbContext context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The row must match the id and the owner's plugin and session; the inner join means a
        // result with no value row returns null, as a missing or foreign one does.
        var loaded = await context.ToolResults.AsNoTracking()
            .Where(row => row.Id == resultId && row.PluginId == owner.PluginId && row.SessionId == owner.SessionId)
            .Join(context.ToolResultValues.AsNoTracking(), row => row.Id, value => value.ResultId, (row, value) => new { row, value })
            .Select(row => new { row.row, row.value.Value })
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        return loaded is null ? null : new StoredToolResult(resultId, loaded.row.CallId, loaded.row.SessionId, loaded.row.ActivityId, loaded.Value);
    }
}
