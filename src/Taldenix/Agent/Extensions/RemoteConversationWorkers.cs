/*
 * Implements the conversation-worker operations as thin proxies over a JSON-RPC connection. Each
 * method sends one request to a backgroundWorkers/conversation method through
 * RemoteCalls.InvokeAsync and returns the reply as the declared result type. Every request carries
 * the command source captured at construction, so the remote side sees the same source for every
 * call from one instance.
 */
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Sdk;
using StreamJsonRpc;

namespace Taldenix.Agent.Extensions;

/// <summary>
/// Nothing is cached locally, so each method call is exactly one remote round trip.
/// </summary>
internal sealed class RemoteConversationWorkers(JsonRpc connection, ConversationCommandSource source) : IConversationWorkers
{
    /// <summary>
    /// Copied from the primary-constructor parameters; every method passes rpc to RemoteCalls and
    /// puts the source into its request object.
    /// </summary>
    private JsonRpc? rpc = connection;
    private ConversationCommandSource? commandSource = source;

    /// <summary>
    /// Options and listing send only the source through WorkerSourceParams, while the per-worker
    /// calls below also send the worker id.
    /// </summary>
    public Task<WorkerOptionsSnapshot> ReadOptionsAsync(CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<WorkerOptionsSnapshot>(rpc, "backgroundWorkers/conversationOptions", new WorkerSourceParams(commandSource), cancellationToken);

    /// <summary>
    /// The returned Guid comes from the remote side and is the id that GetAsync, StopAsync,
    /// FinishAsync and the other per-worker methods take.
    /// </summary>
    public Task<Guid> StartAsync(BackgroundWorkerRequest request, CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<Guid>(rpc, "backgroundWorkers/conversationStart", new ConversationWorkerStartParams(commandSource, request), cancellationToken);

    public Task<IReadOnlyList<BackgroundWorkerSnapshot>> ListAsync(CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<IReadOnlyList<BackgroundWorkerSnapshot>>(rpc, "backgroundWorkers/conversationList", new WorkerSourceParams(commandSource), cancellationToken);

    public Task<BackgroundWorkerSnapshot> GetAsync(Guid workerId, CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<BackgroundWorkerSnapshot>(rpc, "backgroundWorkers/conversationGet", new ConversationWorkerParams(commandSource, workerId), cancellationToken);

    /// <summary>
    /// The page argument is forwarded as given, so any paging limits are applied remotely.
    /// </summary>
    public Task<TranscriptResult> ReadTranscriptAsync(Guid workerId, TranscriptPage page, CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<TranscriptResult>(rpc, "backgroundWorkers/conversationTranscript", new ConversationWorkerTranscriptParams(commandSource, workerId, page), cancellationToken);

    public Task<BackgroundWorkerSnapshot> StopAsync(Guid workerId, CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<BackgroundWorkerSnapshot>(rpc, "backgroundWorkers/conversationStop", new ConversationWorkerParams(commandSource, workerId), cancellationToken);

    /// <summary>
    /// A null response is placed in the request unchanged.
    /// </summary>
    public Task<ConversationCommandStatus> FinishAsync(Guid workerId, string? response, CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<ConversationCommandStatus>(rpc, "backgroundWorkers/conversationFinish", new ConversationWorkerFinishParams(commandSource, workerId, response), cancellationToken);

    /// <summary>
    /// Declared as a plain Task, so the reply is read as EmptyResult and discarded; attachmentPaths
    /// is null when the caller omits it.
    /// </summary>
    public Task ContinueAsync(Guid workerId, string prompt, IReadOnlyList<string>? attachmentPaths = null, CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<EmptyResult>(rpc, "backgroundWorkers/conversationContinue", new ConversationWorkerContinueParams(commandSource, workerId, prompt, attachmentPaths), cancellationToken);

    public Task<BackgroundWorkerSnapshot> RestoreAsync(Guid workerId, CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<BackgroundWorkerSnapshot>(rpc, "backgroundWorkers/conversationRestore", new ConversationWorkerParams(commandSource, workerId), cancellationToken);

    /// <summary>
    /// As with ContinueAsync, the caller only sees whether the remote call completed or failed.
    /// </summary>
    public Task DeleteAsync(Guid workerId, CancellationToken cancellationToken = default) =>
        RemoteCalls.InvokeAsync<EmptyResult>(rpc, "backgroundWorkers/conversationDelete", new ConversationWorkerParams(commandSource, workerId), cancellationToken);
}
