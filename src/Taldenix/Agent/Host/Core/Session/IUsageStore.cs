/*
 * Token usage for an owner passes through stages. BeginUsageAsync takes the whole operation,
 * DispatchUsageAsync and RecordUsageAsync tie an operation id to a request id (RecordUsageAsync
 * also adds LlmUsage), SettleUsageAsync applies a settlement, and ReadUsageAsync returns the
 * owner's summary.
 */
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Session;

public interface IUsageStore
{
    Task BeginUsageAsync(
        UsageOperation operation,
        CancellationToken cancellationToken = default);

    Task DispatchUsageAsync(
        ConversationOwner owner,
        Guid operationId,
        string requestId,
        CancellationToken cancellationToken = default);

    Task RecordUsageAsync(
        ConversationOwner owner,
        Guid operationId,
        string requestId,
        LlmUsage usage,
        CancellationToken cancellationToken = default);

    Task SettleUsageAsync(
        ConversationOwner owner,
        UsageSettlement settlement,
        CancellationToken cancellationToken = default);

    Task<TokenUsageSummary> ReadUsageAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default);
}
