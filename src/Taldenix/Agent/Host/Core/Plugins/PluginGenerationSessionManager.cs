/*
 * Gives one plugin generation the session, project, conversation, background-resource and
 * workspace operations of the session service, with each call running under that generation's
 * lifetime. Most members open a PluginOwnedOperation from the generation and the caller's token,
 * forward to the ICoreSessions manager with the operation's Token, and return the manager's
 * result. Views that outlive the call (resource observations, output observations and terminal
 * attachments) are opened by host helpers, handed to the generation through BindViewAsync, and
 * wrapped so their disposal goes back through the generation. Event subscriptions go through
 * PluginSubscription against the ISessionEvents registry or a host view. Draft preparation goes
 * through the optional draft-view provider.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

/// <summary>Fences and detaches session handles issued to a generation.</summary>
/// <remarks>
/// Constructs the facade with the currently loaded manager, event registry, and generation lifetime.
/// </remarks>
/// <param name="manager">Current session service.</param>
/// <param name="events">Current response registry.</param>
/// <param name="generation">Current plugin generation.</param>
/// <param name="drafts">Current provider-neutral draft authority.</param>
internal sealed class PluginGenerationSessionManager(
    ICoreSessions manager,
    ISessionEvents events,
    PluginGenerationLifetime generation,
    Func<CoreServiceHandle<ICentralTranscriptView>?>? drafts = null) : ISessionManager
{
    /// <summary>
    /// A null provider is replaced by one that yields null, so PrepareDraftAsync can call drafts()
    /// without a null check. A missing provider and a provider with no current handle then lead to
    /// the same Unavailable result.
    /// </summary>
    private readonly Func<CoreServiceHandle<ICentralTranscriptView>?> drafts = drafts ?? (() => null);

    /// <summary>
    /// This is a plain forward: the call runs inside a PluginOwnedOperation built from the
    /// generation and the caller's token, and the manager receives the operation's Token rather
    /// than the caller's. The using disposes the operation once the awaited result is back. Most
    /// methods below have this same shape, and only where they differ do they carry their own
    /// comments.
    /// </summary>
    public async Task<BackgroundResourceSetSnapshot> ListBackgroundResourcesAsync(
        Guid? sessionId = null, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ListBackgroundResourcesAsync(
            sessionId, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the plain forwards, this returns a long-lived view. The fence check comes first, then
    /// the host observation is opened, and the observation is passed to BindViewAsync.
    /// BindViewAsync either gives it to the generation and wraps it, or releases it and rethrows.
    /// </summary>
    public async Task<IBackgroundResourceObservation> ObserveBackgroundResourcesAsync(
        Guid? sessionId = null, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // Called before HostResourceObservation.ObserveAsync, so any exception from here is raised
        // before a host observation exists that would need releasing.
        generation.ThrowIfFenced();
        var observation = await HostResourceObservation.ObserveAsync(
            manager, events, sessionId, operation.Token).ConfigureAwait(false);
        // The factory runs only after TryOwnResource has returned true, so the wrapper is built
        // only around an observation the generation has accepted.
        return await BindViewAsync<IBackgroundResourceObservation>(
            observation, () => new ResourceObservation(observation, generation)
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Follows the same fence, open, own and wrap sequence as ObserveBackgroundResourcesAsync, but
    /// targets one resource key instead of an optional session filter.
    /// </summary>
    public async Task<IBackgroundOutputObservation> ObserveBackgroundOutputAsync(
        BackgroundResourceKey key, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        generation.ThrowIfFenced();
        var observation = await HostOutputObservation.ObserveAsync(
            manager, events, key, operation.Token).ConfigureAwait(false);
        return await BindViewAsync<IBackgroundOutputObservation>(
            observation, () => new OutputObservation(observation, generation)
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// The cursor is forwarded as given; a null cursor is passed on as null.
    /// </summary>
    public async Task<BackgroundOutputRead> ReadBackgroundOutputAsync(
        BackgroundResourceKey key, string? cursor = null, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ReadBackgroundOutputAsync(key, cursor, operation.Token).ConfigureAwait(false);
    }

    public async Task<BackgroundStopResult> StopBackgroundResourceAsync(
        BackgroundResourceKey key, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.StopBackgroundResourceAsync(key, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same fence, open, own and wrap sequence as the observations. The wrapper also
    /// replaces the host attachment's Input stream with one tied to the generation.
    /// </summary>
    public async Task<IBackgroundTerminalAttachment> AttachBackgroundTerminalAsync(
        BackgroundResourceKey key, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        generation.ThrowIfFenced();
        var view = await HostTerminalAttachment.AttachAsync(
            manager, events, key, operation.Token).ConfigureAwait(false);
        return await BindViewAsync<IBackgroundTerminalAttachment>(
            view, () => new TerminalAttachment(view, generation)
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps a host terminal attachment that the generation owns. Key is read through from the host
    /// on each access. Input is created once, when the wrapper is built, as an OwnedStream over the
    /// host stream and the generation, so repeated reads of Input return the same stream object.
    /// ResizeAsync runs under a PluginOwnedOperation, like the facade methods.
    /// </summary>
    private sealed class TerminalAttachment(
        IBackgroundTerminalAttachment host, PluginGenerationLifetime generation)
        : IBackgroundTerminalAttachment
    {
        public BackgroundResourceKey Key => host.Key;
        public Stream Input { get; } = new PluginGenerationProcessSession.OwnedStream(
            host.Input, generation);

        public async Task ResizeAsync(
            TerminalSize size, CancellationToken cancellationToken = default)
        {
            using var operation = new PluginOwnedOperation(generation, cancellationToken);
            await host.ResizeAsync(size, operation.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Disposal does not dispose the host directly. Instead it asks the generation to release
        /// the same host object that BindViewAsync passed to TryOwnResource.
        /// </summary>
        public ValueTask DisposeAsync() => generation.ReleaseOwnedResourceAsync(host);
    }

    /// <summary>
    /// Wraps an owned host resource observation. Snapshots run under a PluginOwnedOperation.
    /// Subscriptions are built by PluginSubscription on top of the host observation's own
    /// SubscribeAsync.
    /// </summary>
    private sealed class ResourceObservation(
        IBackgroundResourceObservation host, PluginGenerationLifetime generation)
        : IBackgroundResourceObservation
    {
        public async Task<BackgroundResourceSetSnapshot> GetSnapshotAsync(
            CancellationToken cancellationToken = default)
        {
            using var operation = new PluginOwnedOperation(generation, cancellationToken);
            return await host.GetSnapshotAsync(operation.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// The plugin's callback goes to PluginSubscription together with the event name and the
        /// source label. The host's SubscribeAsync receives only the callback that
        /// PluginSubscription supplies to the lambda as wrapped.
        /// </summary>
        public ValueTask<IPluginRegistration> SubscribeAsync(
            Func<BackgroundResourceChanged, CancellationToken, ValueTask> callback,
            CancellationToken cancellationToken = default) =>
            PluginSubscription<BackgroundResourceChanged>.SubscribeAsync(
                generation,
                "BackgroundResources.Changed",
                "SessionManager",
                async (wrapped, token) => await host.SubscribeAsync(wrapped, token).ConfigureAwait(false),
                callback,
                cancellationToken);

        /// <summary>
        /// Released through the generation with the host object, as in TerminalAttachment.
        /// </summary>
        public ValueTask DisposeAsync() => generation.ReleaseOwnedResourceAsync(host);
    }

    /// <summary>
    /// Has the same structure as ResourceObservation, but carries output availability for one
    /// resource under the BackgroundOutput.OutputReady event name.
    /// </summary>
    private sealed class OutputObservation(
        IBackgroundOutputObservation host, PluginGenerationLifetime generation)
        : IBackgroundOutputObservation
    {
        public async Task<BackgroundOutputAvailability> GetAvailabilityAsync(
            CancellationToken cancellationToken = default)
        {
            using var operation = new PluginOwnedOperation(generation, cancellationToken);
            return await host.GetAvailabilityAsync(operation.Token).ConfigureAwait(false);
        }

        public ValueTask<IPluginRegistration> SubscribeAsync(
            Func<BackgroundOutputAvailability, CancellationToken, ValueTask> callback,
            CancellationToken cancellationToken = default) =>
            PluginSubscription<BackgroundOutputAvailability>.SubscribeAsync(
                generation,
                "BackgroundOutput.OutputReady",
                "SessionManager",
                async (wrapped, token) => await host.SubscribeAsync(wrapped, token).ConfigureAwait(false),
                callback,
                cancellationToken);

        public ValueTask DisposeAsync() => generation.ReleaseOwnedResourceAsync(host);
    }

    /// <summary>
    /// Moves a freshly opened host view into the generation's ownership and then builds its
    /// wrapper. If TryOwnResource returns false, an InvalidOperationException is thrown. That
    /// exception, or any exception thrown by bind, lands in the catch, which releases the
    /// observation through the generation and then rethrows. The caller therefore gets either a
    /// wrapper around an owned view, or an exception with the view already passed to
    /// ReleaseOwnedResourceAsync.
    /// </summary>
    private async Task<T> BindViewAsync<T>(
        IAsyncDisposable observation,
        Func<T> bind)
    {
        try
        {
            // When the generation refuses the view, the throw below is caught by this method's own
            // catch. So ReleaseOwnedResourceAsync is still called on the observation even though
            // TryOwnResource did not accept it.
            if (!generation.TryOwnResource(observation))
                throw new InvalidOperationException(
                    "The plugin generation is retiring.");
            return bind();
        }
        catch
        {
            await generation.ReleaseOwnedResourceAsync(observation).ConfigureAwait(false);
            // The bare throw rethrows the original exception with its stack trace, after the
            // release has finished.
            throw;
        }
    }

    /// <summary>
    /// The generation's PluginId is passed ahead of the caller's source and request, so the manager
    /// is told which plugin sent the message. The caller has no way to supply a different id.
    /// </summary>
    public async Task<ConversationMessageResult> SendMessageAsync(
        ConversationCommandSource source,
        ConversationMessageRequest request,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.SendConversationMessageAsync(
            generation.PluginId, source, request, operation.Token)
            .ConfigureAwait(false);
    }
    /// <summary>
    /// The expectedRevision value is forwarded unchanged. The plugin id is prepended, as in
    /// SendMessageAsync.
    /// </summary>
    public async Task<ConversationMessageResult> CancelQuestionAsync(
        ConversationCommandSource source,
        Guid questionId,
        long expectedRevision,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.CancelConversationQuestionAsync(
            generation.PluginId, source, questionId, expectedRevision, operation.Token)
            .ConfigureAwait(false);
    }
    /// <summary>
    /// Only the caller's source goes to the manager here; no plugin id is passed, unlike
    /// SendMessageAsync and CancelQuestionAsync.
    /// </summary>
    public async Task<IReadOnlyList<ConversationMessageSnapshot>> ReadQuestionsAsync(
        ConversationCommandSource source,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ReadConversationQuestionsAsync(source, operation.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// The showAll flag defaults to false and is forwarded as given, with no plugin id.
    /// </summary>
    public async Task<IReadOnlyList<ConversationPeerSnapshot>> ReadPeersAsync(
        ConversationCommandSource source,
        bool showAll = false,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ReadConversationPeersAsync(source, showAll, operation.Token)
            .ConfigureAwait(false);
    }
    /// <summary>
    /// The task text goes to the manager together with the generation's PluginId and the caller's
    /// source.
    /// </summary>
    public async Task<ProjectSessionStartResult> StartProjectSessionAsync(
        ConversationCommandSource source,
        string task,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.StartProjectSessionAsync(
            generation.PluginId, source, task, operation.Token).ConfigureAwait(false);
    }

    public async Task<SessionSnapshot> ReadProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ReadProjectSessionAsync(source, sessionId, operation.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The plugin id is passed along with the steering text. The read, stop, resume, clear, rename
    /// and archive calls for project sessions below pass only the caller's arguments.
    /// </summary>
    public async Task<ProjectSessionSteerResult> SteerProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        string text,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.SteerProjectSessionAsync(
            generation.PluginId, source, sessionId, text, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task<SessionStopResult> StopProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.StopProjectSessionAsync(source, sessionId, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task<SessionSnapshot> ResumeProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ResumeProjectSessionAsync(
            source, sessionId, operation.Token).ConfigureAwait(false);
    }

    public async Task<SessionClearResult> ClearProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ClearProjectSessionAsync(
            source, sessionId, operation.Token).ConfigureAwait(false);
    }

    public async Task<SessionSnapshot> RenameProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        string title,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.RenameProjectSessionAsync(
            source, sessionId, title, operation.Token).ConfigureAwait(false);
    }

    public async Task ArchiveProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await manager.ArchiveProjectSessionAsync(source, sessionId, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The focus string is forwarded with the source only.
    /// </summary>
    public async Task<ConversationCommandStatus> SetFocusAsync(
        ConversationCommandSource source,
        string focus,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.SetConversationFocusAsync(source, focus, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The JSON payload and the optional related question id are forwarded untouched. The plugin id
    /// is prepended, as in SendMessageAsync.
    /// </summary>
    public async Task<HumanQuestionResult> AskHumanAsync(
        ConversationCommandSource source,
        JsonElement payload,
        Guid? relatedQuestionId = null,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.AskHumanAsync(generation.PluginId, source, payload,
            relatedQuestionId, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The call is scoped by the generation's plugin id as well as by the question id, so the
    /// manager gets both.
    /// </summary>
    public async Task<HumanQuestionResult> CloseHumanQuestionAsync(
        Guid questionId,
        HumanQuestionOutcome outcome,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.CloseHumanQuestionAsync(
            generation.PluginId, questionId, outcome, operation.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The generation's plugin id is the only selector passed to the manager; there is no source
    /// argument.
    /// </summary>
    public async Task<IReadOnlyList<HumanQuestionSnapshot>> ReadOpenHumanQuestionsAsync(
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ReadOpenHumanQuestionsAsync(
            generation.PluginId, operation.Token).ConfigureAwait(false);
    }

    public async Task<SessionCompactionResult> CompactAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.CompactAsync(sessionId, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The showArchived flag defaults to false and kind defaults to null. Both are forwarded as
    /// given.
    /// </summary>
    public async Task<IReadOnlyList<SessionSnapshot>> ListSessionsAsync(
        Guid projectId, bool showArchived = false,
        ConversationKind? kind = null, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ListSessionsAsync(
            projectId, showArchived, kind, operation.Token).ConfigureAwait(false);
    }

    public async Task<string> ReadChatHistoryTextAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ReadChatHistoryTextAsync(
            sessionId, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The callback null check runs before the operation is opened. The operation's Token goes to
    /// PluginSubscription, whereas the expression-bodied subscriptions further down pass the
    /// caller's token directly. Registration is delegated to SubscribeKnownSessionAsync, so the
    /// session is looked up through the manager before and after the events registry subscribes.
    /// </summary>
    public async ValueTask<IPluginRegistration> SubscribeResponsesAsync(
        Guid sessionId,
        Func<PluginResponse, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await PluginSubscription<PluginResponse>.SubscribeAsync(
            generation,
            "Session.ResponseReceived",
            "SessionManager",
            async (wrapped, token) => await SubscribeKnownSessionAsync(
                sessionId, wrapped, token).ConfigureAwait(false),
            callback,
            operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the session on both sides of the registration. The first ResolveProjectIdAsync result
    /// must pass Require before anything is subscribed. The second lookup runs after the
    /// registration exists, and the registration is disposed if that lookup or its Require throws.
    /// A session that stops resolving between the two lookups therefore leaves no live
    /// registration, and the caller receives the exception instead.
    /// </summary>
    private async ValueTask<IAsyncDisposable> SubscribeKnownSessionAsync(
        Guid sessionId,
        Func<PluginResponse, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken)
    {
        (await manager.ResolveProjectIdAsync(null, sessionId, cancellationToken)
            .ConfigureAwait(false)).Require();
        var registration = await events.SubscribeResponsesAsync(
            sessionId, callback, cancellationToken).ConfigureAwait(false);
        // Any exception from the second lookup or its Require reaches the catch, which disposes
        // the registration before rethrowing.
        try
        {
            (await manager.ResolveProjectIdAsync(null, sessionId, cancellationToken)
                .ConfigureAwait(false)).Require();
        }
        catch
        {
            await registration.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        return registration;
    }

    /// <summary>
    /// Subscribes to responses from every session directly on the events registry, with no session
    /// lookup before or after.
    /// </summary>
    public async ValueTask<IPluginRegistration> SubscribeAllResponsesAsync(
        Func<PluginResponse, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await PluginSubscription<PluginResponse>.SubscribeAsync(
            generation,
            "Sessions.ResponseReceived",
            "SessionManager",
            async (wrapped, token) => await events.SubscribeAllResponsesAsync(
                wrapped, token).ConfigureAwait(false),
            callback,
            operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The plugin id is passed after the page, in third position, so the manager receives it along
    /// with the owner and the page.
    /// </summary>
    public async Task<TranscriptResult> ReadTranscriptAsync(
        ConversationOwner owner,
        TranscriptPage page,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ReadTranscriptAsync(owner, page, generation.PluginId, operation.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Only the owner is forwarded, with no plugin id.
    /// </summary>
    public async Task<IReadOnlyList<ExecutionContextSnapshot>> ListExecutionContextsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ListExecutionContextsAsync(owner, operation.Token).ConfigureAwait(false);
    }

    public async Task<ModelContextSnapshot> ReadModelContextAsync(
        ConversationOwner owner,
        Guid contextId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ReadModelContextAsync(owner, contextId, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task<ProjectSnapshot?> GetProjectAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.GetProjectAsync(projectId, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwarded as is; nothing here checks whether the project exists first.
    /// </summary>
    public async Task<ProjectConfiguration> GetProjectConfigurationAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.GetProjectConfigurationAsync(projectId, operation.Token)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ProjectSnapshot>> ListProjectsAsync(
        bool showArchived = false,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ListProjectsAsync(showArchived, operation.Token).ConfigureAwait(false);
    }

    public async Task<ProjectSnapshot> AddProjectAsync(
        ProjectCreate request,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.AddProjectAsync(request, operation.Token).ConfigureAwait(false);
    }

    public async Task UpdateProjectAsync(
        ProjectUpdate request,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await manager.UpdateProjectAsync(request, operation.Token).ConfigureAwait(false);
    }

    public async Task ArchiveProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await manager.ArchiveProjectAsync(projectId, operation.Token).ConfigureAwait(false);
    }

    public async Task RestoreProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await manager.RestoreProjectAsync(projectId, operation.Token).ConfigureAwait(false);
    }

    public async Task DeleteProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await manager.DeleteProjectAsync(projectId, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// No PluginOwnedOperation is opened here, and the caller's token goes straight to
    /// PluginSubscription. The final selector gives PluginSubscription the changed project's id for
    /// each event.
    /// </summary>
    public ValueTask<IPluginRegistration> SubscribeProjectsAsync(
        Func<ProjectChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        PluginSubscription<ProjectChanged>.SubscribeAsync(
            generation,
            "Projects.Changed",
            "SessionManager",
            async (wrapped, token) => await events.SubscribeProjectsAsync(wrapped, token).ConfigureAwait(false),
            callback,
            cancellationToken,
            change => change.Project.Id);

    public async Task<SteerResult> SteerAsync(
        Guid sessionId,
        Guid promptId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.SteerAsync(sessionId, promptId, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The operation opens before the null check, so a null input throws while the scope already
    /// exists; the using still disposes it.
    /// </summary>
    public async Task<Guid> EnqueuePromptAsync(
        Guid sessionId,
        PromptInput input,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        ArgumentNullException.ThrowIfNull(input);
        // When Provenance is set, input is replaced by a copy whose Provenance copy has Feature
        // set to the plugin id. For example, a Feature naming some other plugin becomes this
        // generation's PluginId. A null Provenance is left null.
        if (input.Provenance is not null)
            input = input with
            {
                Provenance = input.Provenance with { Feature = generation.PluginId },
            };
        // The plugin id also goes to the manager as a separate argument, next to the possibly
        // re-stamped input.
        return await manager.EnqueueFeaturePromptAsync(
            sessionId, generation.PluginId, input, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The argument checks run before the operation opens. The prompt, its Text and its Attachments
    /// must be non-null, and the revision must be zero or more, so -1 throws and 0 passes. A
    /// session that does not exist or is archived, a provider with no handle, and a
    /// CoreServiceUnavailableException all give the same Unavailable result with revision 0 and
    /// false.
    /// </summary>
    public async Task<DraftPreparationResult> PrepareDraftAsync(
        Guid sessionId, PreparedPrompt prompt, long expectedDraftRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(prompt.Text);
        ArgumentNullException.ThrowIfNull(prompt.Attachments);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedDraftRevision);
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        var unavailable = new DraftPreparationResult(
            DraftPreparationStatus.Unavailable, 0, false);
        // Stamping happens before any lookup, so the draft view receives the stamped prompt rather
        // than the caller's.
        prompt = ComposerCommandSources.Stamp(prompt, generation.PluginId);
        try
        {
            var session = await manager.GetSessionAsync(
                sessionId, operation.Token).ConfigureAwait(false);
            if (session is null || session.Archived)
                return unavailable;
            // The provider is called again on each request, so a handle that appears or disappears
            // between calls is picked up.
            var view = drafts();
            if (view is null) return unavailable;
            // The handle's InvokeAsync supplies the transcript view and a token to the lambda. The
            // operation's Token is what InvokeAsync is given.
            return await view.InvokeAsync(
                (view, token) => view.PrepareDraftAsync(
                    sessionId, prompt, expectedDraftRevision, token),
                operation.Token).ConfigureAwait(false);
        }
        catch (CoreServiceUnavailableException)
        {
            return unavailable;
        }
    }

    public async Task<SessionStopResult> StopAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.StopAsync(sessionId, operation.Token).ConfigureAwait(false);
    }

    public async Task ResumeQueueAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await manager.ResumeQueueAsync(sessionId, operation.Token).ConfigureAwait(false);
    }

    public async Task ClearQueueAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await manager.ClearQueueAsync(sessionId, operation.Token).ConfigureAwait(false);
    }

    public async Task ReconcilePromptAsync(
        Guid sessionId,
        Guid promptId,
        PromptResolution resolution,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await manager.ReconcilePromptAsync(sessionId, promptId, resolution, operation.Token).ConfigureAwait(false);
    }

    public async Task<SessionSnapshot> ForkAsync(
        Guid sessionId,
        ForkPoint point,
        string? title,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ForkAsync(sessionId, point, title, operation.Token).ConfigureAwait(false);
    }

    public async Task<SessionUpdateResult> UpdateSessionAsync(
        SessionUpdate request,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.UpdateSessionAsync(request, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns the manager's status result into exceptions. Paused throws
    /// SessionSelectionPausedException, StorageFailed throws IOException and Unavailable throws
    /// KeyNotFoundException, the last two carrying result.Message.
    /// </summary>
    public async Task SelectSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        var result = await manager.SelectSessionAsync(sessionId, operation.Token).ConfigureAwait(false);
        switch (result.Status)
        {
            case SessionSelectionStatus.Paused:
                throw new SessionSelectionPausedException();
            case SessionSelectionStatus.StorageFailed:
                throw new IOException(result.Message);
            case SessionSelectionStatus.Unavailable:
                throw new KeyNotFoundException(result.Message);
            // Any other status counts as success and returns with nothing.
            default:
                return;
        }
    }

    public async Task ArchiveSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await manager.ArchiveSessionAsync(sessionId, operation.Token).ConfigureAwait(false);
    }

    public async Task RestoreSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await manager.RestoreSessionAsync(sessionId, operation.Token).ConfigureAwait(false);
    }

    public async Task DeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await manager.DeleteSessionAsync(sessionId, operation.Token).ConfigureAwait(false);
    }

    public async Task<SessionSnapshot?> GetSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.GetSessionAsync(sessionId, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The manager's boolean is returned unchanged.
    /// </summary>
    public async Task<bool> IsSessionOpenAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.IsSessionOpenAsync(sessionId, operation.Token).ConfigureAwait(false);
    }

    public async Task<SessionSelection?> GetSelectionAsync(CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.GetSelectionAsync(operation.Token).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SessionSnapshot>> ListAllSessionsAsync(
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ListAllSessionsAsync(operation.Token).ConfigureAwait(false);
    }

    public async Task<SessionSnapshot> CreateSessionAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.CreateSessionAsync(
            projectId, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same pattern as SubscribeProjectsAsync; here the selector maps each change to its
    /// session's ProjectId.
    /// </summary>
    public ValueTask<IPluginRegistration> SubscribeSessionsAsync(
        Func<SessionChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        PluginSubscription<SessionChanged>.SubscribeAsync(
            generation,
            "Sessions.Changed",
            "SessionManager",
            async (wrapped, token) => await events.SubscribeSessionsAsync(wrapped, token).ConfigureAwait(false),
            callback,
            cancellationToken,
            change => change.Session.ProjectId);

    /// <summary>
    /// Project may be null, so the selector yields null for a selection that has no project.
    /// </summary>
    public ValueTask<IPluginRegistration> SubscribeSelectionAsync(
        Func<SessionSelection, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        PluginSubscription<SessionSelection>.SubscribeAsync(
            generation,
            "Sessions.Selected",
            "SessionManager",
            async (wrapped, token) => await events.SubscribeSelectionAsync(wrapped, token).ConfigureAwait(false),
            callback,
            cancellationToken,
            selection => selection.Project?.Id);

    public async Task<OwnerWorkspaceSnapshot> ReadWorkspaceAsync(
            ConversationOwner owner,
            CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.ReadWorkspaceAsync(owner, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The manager's result is converted by ToWorkspaceOutcome before it is returned. The worktree
    /// start and select calls below do the same.
    /// </summary>
    public async Task<SessionWorkspaceOutcome> StartSessionWorkspaceAsync(
        Guid sessionId, string branch, string? sourceRef,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return (await manager.StartSessionWorkspaceAsync(
            sessionId, branch, sourceRef, operation.Token)
            .ConfigureAwait(false)).ToWorkspaceOutcome();
    }

    /// <summary>
    /// The repository and sourceRef values may be null and are forwarded as given, together with
    /// the branch.
    /// </summary>
    public async Task<SessionWorkspaceOutcome> StartSessionWorktreeAsync(
        Guid sessionId, string branch, string? repository, string? sourceRef,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return (await manager.StartSessionWorktreeAsync(
            sessionId, branch, repository, sourceRef, operation.Token)
            .ConfigureAwait(false)).ToWorkspaceOutcome();
    }

    public async Task<SessionWorkspaceOutcome> SelectSessionWorktreeAsync(
        Guid sessionId, string path, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return (await manager.SelectSessionWorktreeAsync(
            sessionId, path, operation.Token).ConfigureAwait(false)).ToWorkspaceOutcome();
    }

    /// <summary>
    /// Unlike the three calls above, the manager's outcome is returned without any conversion.
    /// </summary>
    public async Task<SessionRepairOutcome> RepairSessionWorkspaceAsync(
        Guid sessionId, string path, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await manager.RepairSessionWorkspaceAsync(
            sessionId, path, operation.Token).ConfigureAwait(false);
    }
}
