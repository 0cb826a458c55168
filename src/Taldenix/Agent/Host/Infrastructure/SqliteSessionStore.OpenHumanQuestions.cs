/*
 * Reads one plugin's open human questions inside a single read transaction. A question is kept
 * only when its session and that session's project are both unarchived. Each row is decoded into a
 * snapshot through SessionRowCodec.
 */
#region
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;
#endregion

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// SQLite-backed session store.
/// </summary>
public sealed partial class SqliteSessionStore
    : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Lists the pending human questions raised by the given plugin, skipping questions whose
    /// session or project is archived, ordered by creation time.
    /// </summary>
    public async Task<IReadOnlyList<HumanQuestionSnapshot>> ReadOpenHumanQuestionsAsync(
        string pluginId,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace plugin id throws before any context or transaction is
        // opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);

        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The query below runs inside this transaction, and the transaction is committed once the
        // rows are in memory.
        await using var transaction = await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);

        // The inner join drops a question whose session row is missing. The Any subquery drops
        // sessions whose project is missing or archived. Ordering by Id after CreatedTicks gives
        // questions created in the same tick a fixed order.
        var rows = await (
                from question in data.HumanQuestions.AsNoTracking()
                where question.PluginId == pluginId && question.State == HumanQuestionState.Open
                join session in data.Sessions.AsNoTracking() on question.SessionId equals session.Id
                where !session.Archived
                      && data.Projects.Any(project => project.Id == session.ProjectId && !project.Archived)
                orderby question.CreatedTicks, question.Id
                select question)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The commit happens only after ToListAsync has materialised every row.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        // When nothing matches, this returns an empty read-only list.
        return Array.AsReadOnly(rows.Select(SessionRowCodec.ReadHumanQuestion).ToArray());
    }
}
