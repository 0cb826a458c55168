/*
 * Reads stored tool results for one conversation owner from the SQLite database. Each lookup
 * validates its inputs, opens its own context from the factory, disposes it on return, and runs an
 * untracked query filtered by the owner's id, so rows of other owners are never returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    public async Task<StoredToolResult?> GetToolResultAsync(
        Guid resultId,
        ConversationOwner owner,
        CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(resultId);
        await using var context = await contexts
            .CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The join fetches the payload in the same query; a result whose payload row is missing
        // yields no row and so a null return, while more than one match makes SingleOrDefaultAsync
        // throw.
        var row = await context.ToolResults.AsNoTracking()
            .Where(result => result.Id == resultId)
            .Where(result => result.OriginId == owner.Id)
            .Join(
                context.ToolResultPayloads.AsNoTracking(),
                result => result.PayloadId,
                stored => stored.Id,
                (result, stored) => new { result, stored.Payload })
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        return row is null
            ? null
            : SessionRowCodec.ReadToolResult(row.result, row.Payload, owner);
    }

    public async Task<IReadOnlyDictionary<string, Guid>> GetToolResultIdsByInvocationAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateOwner(owner);
        await using var context = await contexts
            .CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await context.ToolResults.AsNoTracking()
            .Where(result => result.OriginId == owner.Id)
            .Select(result => new { result.InvocationId, result.Id })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // When several results share an invocation id, Last keeps the id of the final row returned
        // for it.
        return rows
            .GroupBy(row => row.InvocationId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last().Id, StringComparer.Ordinal);
    }
}
