/*
 * Describes one usage-tracked inference operation and how it is settled, and binds that operation
 * to a usage store. UsageRecorder forwards begin, dispatch, record and settle calls to
 * IUsageStore, each keyed by the operation's owner and id, with dispatch and record also passing a
 * request id.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

public sealed record UsageOperation(
    Guid Id,
    ConversationOwner Owner,
    Guid? ParentRunId,
    UsagePurpose Purpose,
    Guid? ExecutionContextId,
    ModelRoute Route,
    bool Native);

/// <summary>
/// SettleAsync sets only OperationId, Complete and RunTotals here, so WriteFailed keeps its false
/// default.
/// </summary>
public sealed record UsageSettlement(
    Guid OperationId,
    bool Complete,
    Taldenix.Agent.Sdk.Inference.LlmUsage? RunTotals = null,
    bool WriteFailed = false);

public sealed class UsageRecorder(
    IUsageStore store,
    UsageOperation operation)
{
    public UsageOperation Operation { get; } = operation;

    public Task BeginAsync(CancellationToken cancellationToken) =>
        store.BeginUsageAsync(Operation, cancellationToken);

    public Task DispatchAsync(string requestId, CancellationToken cancellationToken) =>
        store.DispatchUsageAsync(Operation.Owner, Operation.Id, requestId,
            cancellationToken);

    /// <summary>
    /// Record and settle pass CancellationToken.None, so the store never receives the caller's
    /// token for these writes.
    /// </summary>
    public Task RecordAsync(string requestId,
        Taldenix.Agent.Sdk.Inference.LlmUsage usage) =>
        store.RecordUsageAsync(Operation.Owner, Operation.Id, requestId, usage,
            CancellationToken.None);

    /// Marks this operation complete or abandoned.
    public Task SettleAsync(bool complete,
        Taldenix.Agent.Sdk.Inference.LlmUsage? totals = null) =>
        store.SettleUsageAsync(Operation.Owner,
            new UsageSettlement(Operation.Id, complete, totals),
            CancellationToken.None);
}
