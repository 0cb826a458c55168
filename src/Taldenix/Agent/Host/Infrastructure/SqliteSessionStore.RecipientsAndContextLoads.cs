/*
 * Reads session data from the SQLite store, and each method opens its own short-lived context from
 * the factory. One read collects the session ids that have identity rows. Another lists the stored
 * context replacements for an owner and context id, in order. The third builds the full
 * conversation context from the session row and its messages. Both owner-based reads validate the
 * owner first and run their queries inside one transaction, then map rows to domain objects
 * through SessionRowCodec.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The SQLite-backed <see cref="ISessionStore"/> and <see cref="IUsageStore"/>.</summary>
public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{

    /// <summary>
    /// Returns the ConversationSessionId of every SessionIdentities row as a set, so repeated ids
    /// collapse to one entry. An empty table yields an empty set.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> ListExplicitSubscriptionRecipientsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await context.SessionIdentities
            .AsNoTracking()
            .Select(identity => identity.ConversationSessionId)
            .ToHashSetAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<StoredContextReplacement>> ListContextReplacementsAsync(
        ConversationOwner owner,
        Guid? contextId,
        CancellationToken cancellationToken = default)
    {
        // The owner is validated before a context is opened, so a rejected owner costs no database
        // work.
        SessionRowCodec.ValidateOwner(owner);
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var rows = await context.ContextReplacements
            .AsNoTracking()
            .Where(row => row.ConversationId == owner.Id && row.ContextId == contextId)
            .OrderBy(row => row.ReplacementOrdinal)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var history = rows
            .Select(SessionRowCodec.ContextReplacement)
            .ToList();
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return history;
    }

    public async Task<StoredConversationContext> LoadContextAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var context = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // A missing session throws before any messages are read.
        var session = await context.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == owner.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The conversation session does not exist.");
        // Keeps only messages whose QuestionState is None and that the owner sent or received. Id
        // breaks ties between equal Created values, so the order stays stable.
        var rows = await context.ConversationMessages.AsNoTracking()
            .Where(row => (row.QuestionState == (int)ConversationQuestionState.None)
                && (row.SenderId == owner.Id
                || row.RecipientId == owner.Id))
            .OrderBy(row => row.Created)
            .ThenBy(row => row.Id)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Only the rows are needed from the database, so the transaction ends here and mapping
        // runs in memory.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        var snapshots = rows
            .Select(SessionRowCodec.MessageSnapshot)
            .ToArray();
        return new StoredConversationContext(
            owner,
            session.Focus,
            session.OriginatingSessionId,
            Array.AsReadOnly(snapshots));
    }

}
