/*
 * Reads session rows through a fresh, untracked context for each call and decodes them with
 * SessionRowCodec.ReadSession: one query lists a project's sessions in their stored order, the
 * other lists the sessions whose background worker is due to wake.
 */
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
        // An undefined kind is rejected before a context is created.
        if (kind is { } value && !Enum.IsDefined(value))
            throw new ArgumentOutOfRangeException(nameof(kind));

        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A null kind selects every kind, and archived rows appear only when showArchived is true;
        // Id breaks ties between equal positions, so the order is stable.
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
        // A session is due only with a worker, a wake action and a wake time no later than DueAt,
        // so a wake time equal to DueAt counts. This filter excludes by the conversation State,
        // not by the Archived flag that ReadAllAsync uses.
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

}
