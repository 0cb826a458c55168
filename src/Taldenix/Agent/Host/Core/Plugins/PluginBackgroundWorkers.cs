/*
 * Exposes background-worker operations to one plugin by forwarding each call to the core session
 * manager, scoped to the plugin's generation. Most operations wrap the caller's token in a
 * PluginOwnedOperation tied to that generation and pass that operation's token onward instead of
 * the caller's, always with a null authority. Start, continue and delete also pass the
 * generation's plugin id, while stop, get, list and option reads do not. Subscriptions go through
 * the shared PluginSubscription helper over the session event source. Conversation-scoped access
 * is handed to a separate PluginConversationWorkers object.
 */
using System.Collections.Generic;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginBackgroundWorkers : IBackgroundWorkers
{
    private readonly ICoreSessions manager;
    private readonly ISessionEvents events;
    /// <summary>
    /// Generation that every member either checks for a fence, wraps into an owned operation, or
    /// hands to the subscription helper.
    /// </summary>
    private readonly PluginGenerationLifetime generation;

    public PluginBackgroundWorkers(
        ICoreSessions manager,
        ISessionEvents events,
        PluginGenerationLifetime generation)
    {
        this.manager = manager;
        this.events = events;
        this.generation = generation;
    }

    public IConversationWorkers ForConversation(ConversationCommandSource source)
    {
        // The fence check runs before the null check, so a fenced generation throws its own error
        // even when the source is null.
        generation.ThrowIfFenced();
        ArgumentNullException.ThrowIfNull(source);
        return new PluginConversationWorkers(manager, generation, source);
    }

    public async Task<WorkerOptionsSnapshot> ReadOptionsAsync(
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = new(
            generation,
            cancellationToken);
        // The await sits inside the using declaration's scope, so the operation is disposed only
        // after the manager's read has completed.
        return await manager.ReadWorkerOptionsAsync(
            authority: null,
            operation.Token).ConfigureAwait(false);
    }

    public async Task<Guid> StartAsync(
        BackgroundWorkerRequest request,
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = new(
            generation,
            cancellationToken);
        // The generation's plugin id travels with the request alongside the worker options
        // supplied by the plugin.
        return await manager.StartBackgroundWorkerAsync(
            generation.PluginId,
            request,
            authority: null,
            operation.Token).ConfigureAwait(false);
    }

    public ValueTask<IPluginRegistration> SubscribeAsync(
        Func<BackgroundWorkerEvent, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        // The two strings label the subscription, the lambda adapts the session event source's
        // SubscribeWorkersAsync to the helper, and the final selector maps each change to its
        // snapshot's ProjectId.
        return PluginSubscription<BackgroundWorkerEvent>.SubscribeAsync(
            generation,
            "Workers.Changed",
            "SessionManager",
            async (wrapped, token) => await events.SubscribeWorkersAsync(
                wrapped,
                token)
                .ConfigureAwait(false),
            callback,
            cancellationToken,
            change => change.Snapshot.ProjectId);
    }

    public async Task ContinueAsync(
        Guid workerId,
        string prompt,
        IReadOnlyList<string>? attachmentPaths = null,
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = new(
            generation,
            cancellationToken);
        await manager.ContinueBackgroundWorkerAsync(
            generation.PluginId,
            workerId,
            prompt,
            authority: null,
            attachmentPaths,
            operation.Token).ConfigureAwait(false);
    }

    public async Task DeleteAsync(
        Guid workerId,
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = new(
            generation,
            cancellationToken);
        await manager.DeleteBackgroundWorkerAsync(
            generation.PluginId,
            workerId,
            authority: null,
            operation.Token).ConfigureAwait(false);
    }

    public async Task<BackgroundWorkerSnapshot> StopAsync(
        Guid workerId,
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = new(
            generation,
            cancellationToken);
        // Unlike delete and continue, stop identifies the worker by id alone and passes no plugin
        // id.
        return await manager.StopBackgroundWorkerAsync(
            workerId,
            authority: null,
            operation.Token).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<BackgroundWorkerSnapshot>> ListAsync(
        BackgroundWorkerQuery? query = null,
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = new(
            generation,
            cancellationToken);
        // A null query is forwarded to the manager unchanged.
        return await manager.ListBackgroundWorkersAsync(
            query,
            authority: null,
            operation.Token).ConfigureAwait(false);
    }

    public async Task<BackgroundWorkerSnapshot> GetAsync(
        Guid workerId,
        CancellationToken cancellationToken = default)
    {
        using PluginOwnedOperation operation = new(
            generation,
            cancellationToken);
        return await manager.GetBackgroundWorkerAsync(
            workerId,
            authority: null,
            operation.Token).ConfigureAwait(false);
    }
}
