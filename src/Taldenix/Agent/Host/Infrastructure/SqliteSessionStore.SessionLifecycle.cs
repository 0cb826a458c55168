/*
 * Updates two kinds of per-session state, the archived flag and the stored lifecycle. Each update
 * loads the session row and writes it back inside one context and transaction, so the read and the
 * write commit together. Archiving or unarchiving also bumps the row's revision and recomputes its
 * position among sessions of the same project. Archiving additionally settles the conversation's
 * unavailable questions before saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Owns conversation persistence with SQLite as Host-private disk state.</summary>
public sealed partial class SqliteSessionStore : ISessionStore, ISessionHistoryClearing, IUsageStore
{
    public async Task SetSessionArchivedAsync(Guid sessionId, bool archived, CancellationToken cancellationToken)
    {
        // An empty identity is rejected before any context or transaction is opened.
        if (sessionId == Guid.Empty)
        {
            throw new ArgumentException("An identity cannot be empty.", nameof(sessionId));
        }

        await using AgentDbContext data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using IDbContextTransaction tx = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        SessionRow? row = await data.Sessions.FirstOrDefaultAsync(row => row.Id == sessionId, cancellationToken).ConfigureAwait(false);
        // A missing session or an unchanged flag does nothing: the transaction is disposed without
        // a commit and nothing is written.
        if (row is not null && row.Archived != archived)
        {
            row.Archived = archived;
            // checked makes a revision already at the integer maximum throw instead of wrapping to
            // a negative value.
            row.Revision = checked(row.Revision + 1);
            row.Position = await TopPositionAsync(data, data.Sessions.Where(
                sibling => sibling.ProjectId == row.ProjectId), sessionId, cancellationToken).ConfigureAwait(false);
            if (archived)
            {
                // Only archiving settles unavailable questions; unarchiving leaves them as they
                // are.
                await ResolveUnavailableQuestionsAsync(data, new ConversationOwner(sessionId), cancellationToken).ConfigureAwait(false);
            }

            await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<StoredSessionLifecycle> SetSessionLifecycleAsync(
        StoredSessionLifecycle lifecycle, CancellationToken cancellationToken = default)
    {
        // Validation runs first, so invalid input fails before any database work.
        SessionRowCodec.ValidateSessionLifecycle(lifecycle);
        await using AgentDbContext data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using IDbContextTransaction tx = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        SessionRow row = await data.Sessions.SingleOrDefaultAsync(
            row => row.Id == lifecycle.Owner.Id,
            cancellationToken).ConfigureAwait(false) ?? throw new KeyNotFoundException("The conversation does not exist.");

        // Changes are saved only when the codec reports a difference, but the commit runs either
        // way. The returned lifecycle is read back from the row as it now stands.
        if (SessionRowCodec.ApplySessionLifecycle(row, lifecycle))
        {
            await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        }

        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        return SessionRowCodec.ReadSessionLifecycle(row);
    }
}
