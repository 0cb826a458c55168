using System.Collections.Concurrent;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

// Another version's bodies of MemorySessionStore members, replaced in MemorySessionStore.UsageAndWorkers.cs; kept out of the build.
public sealed partial class MemorySessionStore
{

    public async Task RecordUsageAsync(ConversationOwner owner, Guid operationId, string requestId, Taldenix.Agent.Sdk.Inference.LlmUsage usage, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(usage);
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        await UsageTransactionAsync("RecordUsage", owner, (tx, _) =>
        {
            var operation = tx.Get<UsageOperationRow>(owner.Id, operationId)
                ?? throw new KeyNotFoundException(UsageOperationMissing);
            var receipt = tx.Get<UsageReceiptRow>(owner.Id, operationId, requestId);
            // A request that already has a receipt may be recorded again only with identical token
            // counts and commit flag, and only while neither the receipt nor the operation has
            // settled. Any difference is reported as a concurrency conflict instead of overwriting
            // the counts.
            if (receipt is not null)
            {
                if (receipt.Settled || operation.Settled || receipt.IsCommit != usage.IsContextCommit
                    || receipt.InputTokens != usage.InputTokens || receipt.OutputTokens != usage.OutputTokens)
                    throw new SessionStoreConcurrencyException("The provider request already has different usage.");
                return true;
            }
            if (operation.Settled)
                throw new SessionStoreConcurrencyException("The usage operation has settled.");
            tx.Insert(SessionRowCodec.NewReceipt(operation, requestId, usage, timeProvider.GetUtcNow()));
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<StoredSession>> ListWorkersAsync(BackgroundWorkerQuery? query = null, CancellationToken cancellationToken = default)
    {
        query ??= new BackgroundWorkerQuery();
        var result = await CallAsync<WorkerListArguments, ConversationListResult>(
            SessionMethods.ListWorkers,
            new WorkerListArguments(query.OwnerPluginId, query.DeclinedOnly, query.ActiveOnly, query.ArchivedOnly, query.Limit),
            cancellationToken).ConfigureAwait(false);
        return result.Conversations.Select(ReadStored).ToArray();
    }
}
