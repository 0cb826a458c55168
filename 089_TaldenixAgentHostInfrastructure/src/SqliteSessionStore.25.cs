using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <inheritdoc />
    public async Task<IReadOnlyList<StoredSession>> ReadAllAsync(Guid projectId,
        ConversationKind? kind = null, bool showArchived = false,
        CancellationToken cancellationToken = default)
    {
        if (kind is { } value && !Enum.IsDefined(value))
            throw new ArgumentOutOfRangeException(nameof(kind));

        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await data.Sessions
            .Where(row => row.ProjectId == projectId && (kind == null || row.Kind == kind)
                && (showArchived || !row.Archived))
            .OrderBy(row => row.Position).ThenBy(row => row.Id).AsNoTracking()
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return [.. rows.Select(SessionRowCodec.ReadSession)];
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<StoredSession>> ReadForBackgroundWorkAsync(
        BackgroundWorkerQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await data.Sessions
            .Where(row => row.ProjectId == query.ProjectId
                && row.State != ConversationState.Archived
                && row.BackgroundWorker != null
                && row.BackgroundNextWakeAction != null
                && row.BackgroundNextWakeAt != null
                && row.BackgroundNextWakeAt <= query.DueAt)
            .AsNoTracking()
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Sorting by wake time happens in memory, after rows are decoded, with Id breaking ties so
        // the order stays stable.
        return [
            .. rows.Select(SessionRowCodec.ReadSession)
                .OrderBy(session => session.BackgroundWorker!.NextWakeAt)
                .ThenBy(session => session.Id)
        ];
    }

    private static async Task<(List<HistoryNodeRow> Nodes, long? NextBeforeSequence)> PageHistoryAsync(
        AgentDbContext data, PathHead head, TranscriptPage page,
        CancellationToken cancellationToken)
    {
        if (page.NewestFirst)
        {
            // Newest-first paging counts down from just below BeforeSequence; with no cursor it
            // starts at the head itself, since head.Position + 1 - 1 is head.Position.
            var boundary = page.BeforeSequence ?? head.Position + 1;
            // A cursor past the head is clamped to the head, so BeforeSequence 50 on a head at
            // position 10 reads from 10 downward.
            var candidate = Math.Min(boundary - 1, head.Position);
            // Nothing lies below the floor, so a candidate under it ends paging with no next
            // cursor.
            if (candidate < 0 || candidate < head.Floor)
                return ([], null);

            var nodeAt = await AncestorAtAsync(data, head, (int)candidate, cancellationToken)
                .ConfigureAwait(false) ?? throw Broken(head.Id);

            var nodes = await WalkAsync(data, head, nodeAt.Id, page.Limit, 0, cancellationToken)
                .ConfigureAwait(false);
            // The walk goes from the candidate toward older nodes, so after reversing, the last
            // entry holds the oldest position, which becomes the next BeforeSequence.
            nodes.Reverse();
            return (nodes, nodes.Count == 0 || nodes[^1].Position <= head.Floor
                ? null
                : nodes[^1].Position);
        }

        // Oldest-first paging starts just after AfterSequence, or at 0 with no cursor, but never
        // below the floor.
        var first = Math.Max((page.AfterSequence ?? -1) + 1, head.Floor);
        if (first > head.Position) return ([], null);
        // The page ends at first + Limit - 1 or at the head, whichever comes first; with first 4
        // and Limit 10 on a head at 8, it covers 4 through 8.
        var last = (int)Math.Min(first + page.Limit - 1, head.Position);
        var after = await AncestorAtAsync(data, head, last, cancellationToken).ConfigureAwait(false)
            ?? throw Broken(head.Id);
        var rows = await WalkAsync(data, head, after.Id, last - (int)first + 1, (int)first,
            cancellationToken).ConfigureAwait(false);
        // Reaching the head returns no cursor; otherwise the last position read is the next
        // AfterSequence.
        return (rows, last >= head.Position ? null : last);
    }
}
