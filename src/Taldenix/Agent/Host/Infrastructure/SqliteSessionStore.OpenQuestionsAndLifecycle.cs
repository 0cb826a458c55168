using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure.ContextDeltas;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;
using System.Text.Json;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Persists sessions, history, queue, usage, and the conversation read model in SQLite via EF Core.</summary>
public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>Reads durable targets waiting on Human plugin questions.</summary>
    /// <param name="pluginId">The Human plugin identity to inspect.</param>
    /// <param name="cancellationToken">Cancels the read.</param>
    /// <returns>Monotonically ordered open questions.</returns>
    public async Task<IReadOnlyList<HumanQuestionSnapshot>> ReadOpenHumanQuestionsAsync(string pluginId, CancellationToken cancellationToken = default)
    {
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The order by opened time, with question id as tie-break, keeps the result stable when
        // two questions open at the same instant.
        return (await data.HumanQuestions.Where(row => row.PluginId == pluginId && row.State == HumanQuestionState.Open)
            .OrderBy(row => row.OpenedAt).ThenBy(row => row.QuestionId)
            .Select(row => new HumanQuestionSnapshot(row.SessionId, row.ExecutionId, row.WorkerId, row.QuestionId)).ToListAsync(cancellationToken).ConfigureAwait(false)).AsReadOnly();
    }

    /// <summary>Publishes a conversation connection state.</summary>
    public async Task<StoredSessionLifecycle> SetSessionLifecycleAsync(StoredSessionLifecycle lifecycle, CancellationToken cancellationToken = default)
    {
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var row = await data.Sessions.SingleOrDefaultAsync(row => row.Id == lifecycle.SessionId, cancellationToken).ConfigureAwait(false);
        // A lifecycle is published only for a session that exists; no session row is created here.
        if (row is null) throw new KeyNotFoundException("The owning conversation session does not exist.");
        // Every lifecycle field is overwritten from the input. No revision comparison is made
        // here.
        row.State = lifecycle.State; row.LifecycleOwner = lifecycle.Owner; row.LifecycleRevision = lifecycle.Revision;
        row.StabilityId = lifecycle.StabilityId; row.StabilityStartedAt = lifecycle.StabilityStartedAt; row.StabilityDuration = lifecycle.StabilityDuration;
        row.QuietId = lifecycle.QuietId; row.QuietStartedAt = lifecycle.QuietStartedAt; row.QuietDuration = lifecycle.QuietDuration;
        // The save happens only when a value actually differs, but the transaction is committed
        // either way.
        if (data.ChangeTracker.HasChanges()) await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return SessionRowCodec.ReadSessionLifecycle(row);
    }
}
