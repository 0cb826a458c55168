/*
 * Records for a stored execution context, for the commits that update it or record a native fork,
 * and for an owner's selected context with its revision; only one property computes anything.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

public sealed record StoredExecutionContext(
    Guid Id,
    ConversationOwner Owner,
    ExecutionContextConfiguration Configuration,
    long StoreVersion,
    StoredContextCheckpoint? Checkpoint,
    NativeContextHandle? NativeHandle,
    StoredNativeCheckpoint? NativeCheckpoint)
{
    /// <summary>
    /// Yields the portable payload only when it is at least as recent as any native checkpoint:
    /// portable at store version 5 with native at 7 gives null, while 7 with 7 gives the payload.
    /// </summary>
    public Taldenix.Agent.Host.Core.Inference.InferencePayload? CurrentPortableContext =>
        Checkpoint is { } checkpoint &&
        (NativeCheckpoint is null || checkpoint.StoreVersion >= NativeCheckpoint.StoreVersion)
            ? checkpoint.Context
            : null;
}

public sealed record ContextCommit(
    Guid ExecutionContextId,
    long ExpectedStoreVersion,
    ExecutionContextConfiguration Configuration,
    Taldenix.Agent.Host.Core.Inference.InferencePayload? Context = null,
    NativeContextHandle? NativeHandle = null,
    long? ExpectedSelectionRevision = null,
    Guid? HistoryBeforeTurnId = null)
{
    /// <summary>
    /// Set through an initializer rather than the positional constructor, so the positional
    /// arguments stay the same.
    /// </summary>
    public UsageSettlement? Usage { get; init; }
    public bool ClearsNativeHandle { get; init; }
}

public sealed record NativeForkCommit(
    Guid CheckpointId,
    long ExpectedStoreVersion,
    long ExpectedSelectionRevision,
    ExecutionContextConfiguration Configuration,
    NativeContextHandle Handle,
    Taldenix.Agent.Host.Core.Inference.InferencePayload? Context = null);

public sealed record StoredContextSelection(
    ConversationOwner Owner,
    long Revision,
    StoredExecutionContext Context);
