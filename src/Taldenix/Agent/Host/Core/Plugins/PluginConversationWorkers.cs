/*
 * Forwards each background-worker request from a plugin to the session manager, adding one worker
 * authority built from the generation's plugin ID and the command source. Every method wraps its
 * manager call in a PluginOwnedOperation made from the generation and the caller's token, and
 * passes that operation's token rather than the caller's. The manager's result is returned
 * unchanged. Nothing is mutated after construction, so calls may run side by side without
 * coordination here.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Delegates generation-owned worker messages to the session graph under the owning plugin's worker authority.
/// </summary>
/// <remarks>
/// Each awaited operation races the session method against the live generation lifetime. Cancellation, disablement, and retirement may
/// reject a command that a session actor already accepted, but a late return never publishes through a generation that may no longer exist.
/// </remarks>
internal sealed class PluginConversationWorkers(
    ICoreSessions manager,
    PluginGenerationLifetime generation,
    ConversationCommandSource source) : IConversationWorkers
{
    /// <summary>
    /// Built once and reused by every method, so all calls from one instance carry the same plugin
    /// ID and source.
    /// </summary>
    private readonly WorkerCommandAuthority authority = new(generation.PluginId, source);

    /// <inheritdoc />
    public async Task<WorkerOptionsSnapshot> ReadOptionsAsync(CancellationToken cancellationToken = default)
    {
        // The using declaration disposes the operation only when the method exits, after the
        // awaited call has finished, so its token covers the whole manager call.
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // ConfigureAwait(false) resumes on any thread instead of a captured context, and the same
        // is done after every manager call below.
        return await manager.ReadWorkerOptionsAsync(authority, operation.Token).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Guid> StartAsync(
        BackgroundWorkerRequest request,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // Start sends the plugin ID both as its own argument and inside the authority, because the
        // manager's start method takes both.
        return await manager.StartBackgroundWorkerAsync(
                generation.PluginId,
                request,
                authority,
                operation.Token)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<BackgroundWorkerSnapshot>> ListAsync(CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // The first argument is left null and no worker is named, so the request carries only the
        // authority and the token.
        return await manager.ListBackgroundWorkersAsync(null, authority, operation.Token).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<BackgroundWorkerSnapshot?> GetAsync(Guid workerId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // A null snapshot from the manager reaches the caller as is, and the same holds for
        // StopAsync and RestoreAsync.
        return await manager.GetBackgroundWorkerAsync(workerId, authority, operation.Token).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<TranscriptResult> ReadTranscriptAsync(
        Guid workerId,
        TranscriptPage page,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ReadBackgroundWorkerTranscriptAsync(workerId, page, authority, operation.Token)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<BackgroundWorkerSnapshot?> StopAsync(Guid workerId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.StopBackgroundWorkerAsync(workerId, authority, operation.Token).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<ConversationCommandStatus> FinishAsync(
        Guid workerId,
        string? response,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // A null response is forwarded unchanged, and the manager's status is returned without
        // being checked here.
        return await manager.FinishBackgroundWorkerAsync(workerId, response, authority, operation.Token)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task ContinueAsync(
        Guid workerId,
        string prompt,
        IReadOnlyList<string>? attachmentPaths = null,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // Like StartAsync, this passes the plugin ID explicitly; a null attachment list is
        // forwarded as null.
        await manager.ContinueBackgroundWorkerAsync(
                generation.PluginId,
                workerId,
                prompt,
                authority,
                attachmentPaths,
                operation.Token)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<BackgroundWorkerSnapshot?> RestoreAsync(Guid workerId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.RestoreBackgroundWorkerAsync(workerId, authority, operation.Token).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Guid workerId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // No result comes back, so the task's completion or its exception is the caller's only
        // signal.
        await manager.DeleteBackgroundWorkerAsync(generation.PluginId, workerId, authority, operation.Token)
            .ConfigureAwait(false);
    }
}
