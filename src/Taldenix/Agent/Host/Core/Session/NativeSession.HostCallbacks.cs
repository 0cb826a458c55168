/*
 * Handles the callbacks an agent run makes into its session: completed model responses, tool
 * results, pending tool returns, notices and denied-access reports. Each is written through the
 * store and then published to the `shown` display list, ordered by stored sequence under `guard`,
 * followed by a change signal. Storage failures are caught, kept in `ErrorMessage` and logged, and
 * the turn is still shown without a stored id. Operations register under the same lock and are
 * removed only after their cancellation callbacks finish. Disposal refuses new operations and
 * cancels policy-sensitive ones, then releases tool runs and agent sessions and closes the three
 * change feeds.
 */
namespace Taldenix.Agent.Host.Core.Session;

using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Connect.LLM;
using Serilog;

/// <summary>A native application's owned conversation and AI execution worker.</summary>
public sealed partial class NativeSession : IAgentSession, IChangeNotifier, IAsyncDisposable, IAgentHost
{
    /// <summary>
    /// Records a completed provider response, shows it, and notifies plugin subscribers once an
    /// execution identity could be built.
    /// </summary>
    async ValueTask IAgentHost.ResponseAsync(AgentResponse response, CancellationToken cancellationToken)
    {
        response = response with { Message = AgentConversation.CaptureMessage(response.Message) };
        // Awaited before the response is recorded or shown.
        await WriteReasoningAsync().ConfigureAwait(false);
        Guid responseId;
        // Reuses the run's current response id, or creates one and keeps it, under the lock so
        // concurrent callbacks agree on one id.
        lock (guard) responseId = activeResponseId ??= Guid.NewGuid();
        var previews = await AttachmentPreviewSources
            .PrepareOutputAsync(Previews, AttachmentPreviewSources.Of(response.Message), "assistant response")
            .ConfigureAwait(false);
        // Attaches the snapshot path at the same position to each prepared preview; for example,
        // with three previews and two snapshot paths, the preview at position 2 stays unchanged,
        // as does any preview whose path entry is null.
        previews = [.. previews.Select(prepared =>
            prepared.Position < response.AttachmentSnapshotPaths.Count &&
                response.AttachmentSnapshotPaths[prepared.Position] is { } snapshotPath
            ? prepared with { Preview = prepared.Preview with { SnapshotPath = snapshotPath } }
            : prepared)];
        // The request can no longer be rolled back once the provider answers; capture the provider identifiers.
        RecordedResponse recorded = null;
        // These stay null when storage fails; a null identity later suppresses the plugin
        // notification.
        StoredModelResponse storedResponse = null;
        ResponseExecutionIdentity identity = null;
        string persistenceDiagnostic = null;
        try
        {
            // A missing context throws into the catch below before `identity` is set, so no plugin
            // notification follows.
            var context = executionContext
                ?? throw new InvalidOperationException("The executing run has no persisted context.");
            identity = new ResponseExecutionIdentity(
                context.Id,
                response.Route.ConnectionId,
                response.Route.ProviderId,
                response.Route.ModelId,
                response.LlmSessionId,
                response.LlmThreadId,
                response.LlmTurnId,
                response.LlmItemId,
                response.ProviderResponseId);
            // The settled payload is stored, and its decoded form feeds the plain-text extraction
            // below.
            var settled = SessionPayloads.SettledResponse(codec, response.Message);
            recorded = await store.RecordModelResponseAsync(
                context.Owner,
                identity,
                settled,
                response.Message.Content,
                previews,
                responseId,
                MessagePlainText.Of(response.Message.Content, codec.DecodeMessage(settled))).ConfigureAwait(false);
            storedResponse = SessionPayloads.ToSdk(codec, recorded.Response);
        }
        catch (Exception failure)
        {
            // Storage failure is not rethrown: the response is still displayed and the diagnostic
            // travels with the notification.
            ErrorMessage = $"Response storage failed: {failure.Message}";
            persistenceDiagnostic = ErrorMessage;
            Log.Error(failure, "Could not persist completed response for session {SessionId}", Id);
        }
        // Without a recorded turn the content falls back to an unlinked "assistant" turn, which
        // yields null when the content is empty or that write also fails.
        var displayId = recorded is null
            ? await AddAsync("assistant", response.Message.Content, CancellationToken.None).ConfigureAwait(false)
            : ShowStored(recorded.Turn);
        await EndStreamingReplyAsync().ConfigureAwait(false);
        Raise();
        // A successful provider response whose local display write failed still reaches plugin subscribers, carrying
        // `persistenceDiagnostic` about the display turn rather than being reported as a whole-response failure.
        if (displayId is null && response.Message.Content.Length > 0)
            persistenceDiagnostic = persistenceDiagnostic is null ? "Display storage failed." : $"{persistenceDiagnostic} Display storage failed.";
        // Built only when the context existed, so a store failure after this point still notifies,
        // with a null stored response.
        if (identity is not null)
        {
            var notification = new PluginResponse(
                Guid.NewGuid(), Id, response.RunId, InferenceMirror.ToSdk(response.Message), identity, storedResponse, persistenceDiagnostic);
            // The dispatcher queue is optional; the event below is raised either way.
            if (responseDispatcher is not null)
                await responseDispatcher.EnqueueAsync(notification, CancellationToken.None).ConfigureAwait(false);
            HostEvents.Raise(ResponseReceived, this, notification, "ResponseReceived", nameof(NativeSession),
                Log.Logger, Id);
        }
    }

    /// <summary>
    /// Closes the tool call with a success flag taken from the captured result, then shows the
    /// result either as the already stored turn or as a new "tool" turn.
    /// </summary>
    ValueTask IAgentHost.ToolResultAsync(AgentToolCompletion completion, CancellationToken cancellationToken)
    {
        var result = ToolResultData.Capture(completion.Result);
        EndCall(completion.InvocationId, !result.Failed);
        var keepQuestion = KeptQuestion(completion.RunId, completion.InvocationId);
        var keepPeer = KeptPeerQuestion(completion.RunId, completion.InvocationId);
        var tool = new ChatToolResult(completion.RunId, completion.InvocationId, result, []) { Question = keepQuestion, PeerQuestion = keepPeer };
        // A turn supplied by the completion is already persisted, so it is only published, not
        // appended again.
        if (completion.Turn is { } turn)
        {
            // The tool-completion path appended this same row while the hidden question was pending; its persistence
            // moved to the response path so the settled result event could atomically include the active item record.
            ShowStored(turn, tool);
            return ValueTask.CompletedTask;
        }
        // Without a stored turn, the result's display text is appended through the normal
        // persisting path.
        return new ValueTask(AddAsync("tool", ToolResultDelivery.DisplayText(result), CancellationToken.None, tool));
    }

    async ValueTask<IReadOnlyList<PendingToolReturn>> IAgentHost.TakeToolReturnsAsync(
        Guid runId, string turnId, CancellationToken cancellationToken)
    {
        // With no tool-return source there is nothing to take, so an empty list is returned.
        var source = ToolReturns;
        return source is null
            ? []
            : await source.TakeAsync(Owner, runId, turnId, cancellationToken).ConfigureAwait(false);
    }

    async ValueTask IAgentHost.AcceptToolReturnsAsync(
        Guid runId, string turnId, IReadOnlyList<PendingToolReturn> returns, CancellationToken cancellationToken)
    {
        var source = ToolReturns;
        if (source is null) return;
        // Only returns from a peer are echoed into the transcript, as application-role turns; the
        // others are accepted without a display turn.
        await source.AcceptAsync(Owner, turnId, returns, cancellationToken).ConfigureAwait(false);
        foreach (var pending in returns)
            if (pending.Peer is { } peer)
                await AddAsync(ApplicationRole, pending.Text, CancellationToken.None, peer: peer).ConfigureAwait(false);
    }

    async ValueTask IAgentHost.NoticeAsync(string text, CancellationToken cancellationToken)
    {
        // The id is null when the text is empty or the write failed, which the log reports as
        // "(not stored)".
        var noticeId = await AddAsync("notice", text, cancellationToken).ConfigureAwait(false);
        Log.Warning("{OwnerKind} {OwnerId} recorded a failure notice as transcript turn {TurnId}", Kind, Owner.Id,
            noticeId?.ToString() ?? "(not stored)");
    }

    /// <summary>Records the exact local command mutation as transcript history.</summary>
    internal async Task RecordCommandAsync(string text, CancellationToken cancellationToken)
        => await AddAsync("command", text, cancellationToken).ConfigureAwait(false);

    /// <summary>The application observer for a denied governed action. Application and native session results
    /// represent these writes with different channel types, while the conversation identity is common.</summary>
    internal Func<string, Task> AccessDenied { get; set; }

    /// <summary>
    /// With no observer set, denial is a no-op.
    /// </summary>
    ValueTask IAgentHost.AccessDeniedAsync(string target, CancellationToken cancellationToken)
        => AccessDenied is not { } denied ? ValueTask.CompletedTask : new ValueTask(denied(target));

    /// <summary>Persists a turn, publishes it to the display, and rereads the session's attention state when the
    /// stored turn satisfied a pending activity. A failed write still shows the turn without a stored identity.</summary>
    private async Task<Guid?> AddAsync(string role, string text, CancellationToken cancellationToken,
        ChatToolResult tool = null, Guid? inputId = null, ChatToolCall call = null, LlmChatMessage input = null,
        PeerMessageView peer = null)
    {
        // Blank turns with attachments are valid source messages; blank text alone remains non-transcript chrome.
        if (text.Length == 0 && input?.Attachments.Count is not > 0) return null;
        // Empty text with no input attachments returns null above, so callers must treat null as
        // either skipped or failed.
        StoredTurn stored;
        try
        {
            // The input message is encoded only when given, and its plain text is derived from
            // that encoding.
            var encodedInput = input is null ? null : codec.EncodeSettledMessage(input);
            stored = await store.AppendTurnAsync(Owner, role, text, inputId, encodedInput, peer,
                encodedInput is null ? null : MessagePlainText.Of(text, codec.DecodeMessage(encodedInput)), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            // The failed write is still shown, with no id or sequence, so `PublishInOrder` appends
            // it at the end.
            PublishInOrder(new ChatMessage(role, text, Tool: tool, Call: call) { Peer = peer, InputId = inputId });
            Raise();
            ErrorMessage = failure.Message;
            Log.Error(failure, "Could not persist session {SessionId} display turn", Id);
            return null;
        }
        // Grants for the inline markers this turn carries exist only after the store has
        // written them alongside the parts.
        if (stored.AttachmentGrants.Count > 0 && GrantsPresented is { } presented)
            await presented(Owner, stored.AttachmentGrants).ConfigureAwait(false);
        // Published only after grants are presented, so any marker the turn carries already has
        // its grant.
        PublishInOrder(new ChatMessage(role, text, stored.Id, Tool: tool, Call: call)
        {
            Provenance = stored.Provenance,
            Sequence = stored.Seq,
            Previews = stored.Previews,
            Peer = peer,
            InputId = inputId
        });
        Raise();
        try
        {
            // The delivery is the exact pending generation this turn satisfied, including one concurrently freshened.
            if (stored.ActivitySequence is { } deliveredRevision)
            {
                // Attention is reread only when the stored turn satisfied a pending activity.
                var state = await store.ReadSessionAttentionAsync(Id, HiddenQuestionFamilies,
                    cancellationToken).ConfigureAwait(false);
                ObserveAttention(state);
                Raise();
            }
        }
        catch (Exception failure)
        {
            // An attention read failure does not undo the turn; the stored id is still returned.
            ErrorMessage = failure.Message;
            Log.Error(failure, "Could not read session {SessionId} attention after writing a display turn", Id);
        }
        return stored.Id;
    }

    /// <summary>Inserts a settled turn after any already published larger sequence, preserving durable order.</summary>
    private Guid ShowStored(StoredTurn turn, ChatToolResult tool = null)
    {
        // Carries the stored turn's fork checkpoint, response and tool-result links, which
        // `AddAsync` does not set.
        PublishInOrder(new ChatMessage(turn.Role, turn.Text, turn.Id, turn.ForkCheckpointId, turn.ResponseId,
            turn.ToolResultId, Tool: tool)
        {
            Provenance = turn.Provenance,
            Sequence = turn.Seq,
            Previews = turn.Previews
        });
        Raise();
        return turn.Id;
    }

    private void PublishInOrder(ChatMessage message)
    {
        lock (guard)
        {
            // Walks back from the end past messages with a larger sequence: with shown sequences
            // 3, 5, 7, a message with sequence 6 lands before 7. An unsequenced message, or one
            // reached during the walk, stops it, so unsequenced messages are appended.
            var index = shown.Count;
            if (message.Sequence is { } sequence)
            {
                while (index > 0 && shown[index - 1].Sequence is { } existing && existing > sequence) index--;
            }
            shown.Insert(index, message);
        }
    }

    /// <summary>Waits for active user-visible operations, including runs and conversation maintenance.</summary>
    internal Task WaitForRunningOperationsAsync()
    {
        lock (guard)
            return Task.WhenAll(operations.Select(operation => operation.Settled.Task));
    }

    /// <summary>
    /// Signals under the worker's originating session id when there is one, otherwise this
    /// session's id; the send is not awaited.
    /// </summary>
    private void Raise() => Changes.SendAsync(true, worker?.Worker.OriginatingSessionId ?? Id);

    /// <summary>Stops accepting operations, waits for callbacks, then closes its change feed.</summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        Operation[] pending;
        lock (guard)
        {
            // Repeat calls share the running or completed disposal; only a faulted one is
            // replaced, which lets disposal be retried.
            if (disposal is { } active && !active.Task.IsFaulted) return new ValueTask(active.Task);
            completion = disposal = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The active execution may already have entered its unguarded provider code before cancellation can reach it.
            runSettled?.TrySetException(new ObjectDisposedException(nameof(NativeSession)));
            runSettled = null;
            pending = [.. operations];
            // Only policy-sensitive operations are cancelled; the others are waited on to finish
            // by themselves.
            foreach (var operation in pending.Where(operation => operation.PolicySensitive))
                operation.RequestCancellation();
        }
        _ = DisposeCoreAsync(pending, completion);
        return new(completion.Task);
    }

    private async Task DisposeCoreAsync(Operation[] pending, TaskCompletionSource completion)
    {
        try
        {
            // Every operation snapshotted at disposal must settle before tool runs and agents are
            // released.
            await Task.WhenAll(pending.Select(operation => operation.Settled.Task)).ConfigureAwait(false);
            PluginToolRun[] tools;
            lock (guard) tools = [.. toolRuns];
            await Task.WhenAll(tools.Select(ReleaseToolRunAsync)).ConfigureAwait(false);
            ILlmAgentSession[] opened;
            lock (guard)
            {
                var current = agent;
                // The current agent joins the retiring ones so that all open agent sessions are
                // released together.
                if (current is not null) retiringAgents.Add(current);
                opened = [.. retiringAgents];
            }
            await Task.WhenAll(opened.Select(ReleaseAgentAsync)).ConfigureAwait(false);
            lock (guard)
            {
                // Cleared only after release, so the agent stays reachable while it is being
                // released.
                agent = null;
                agentFingerprint = null;
            }
            ClearResourceCoverage();
            // Feeds close last, after the final changes from release have been raised.
            await Task.WhenAll(Changes.CloseAsync().AsTask(), nativeResourceChanges.CloseAsync().AsTask(),
                nativeOutputReady.CloseAsync().AsTask()).ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception failure) { completion.TrySetException(failure); }
    }

    /// <summary>Waits until every change-feed callback currently accepted by this session's feeds has finished.</summary>
    internal Task WaitForClosedChangeDrainAsync(CancellationToken cancellationToken = default)
    {
        // The reentrancy checks run first, so they throw before any wait starts.
        ThrowIfChangeDrainReentrant();
        return Task.WhenAll(
            Changes.WaitForClosedDrainAsync(cancellationToken),
            nativeResourceChanges.WaitForClosedDrainAsync(cancellationToken),
            nativeOutputReady.WaitForClosedDrainAsync(cancellationToken));
    }

    internal void ThrowIfChangeDrainReentrant()
    {
        Changes.ThrowIfDrainReentrant();
        nativeResourceChanges.ThrowIfDrainReentrant();
        nativeOutputReady.ThrowIfDrainReentrant();
    }

    /// <summary>Registers an external operation; its expiring callback drains before completion or unregistration.</summary>
    private Operation BeginOperation(
        CancellationToken token, bool providerStarted = false, bool policySensitive = true)
    {
        lock (guard)
        {
            // Throws once disposal has begun; while operations are suspended, only a call with
            // `providerStarted` is admitted, and it marks the suspension as having seen a provider
            // turn.
            RequireOperationAdmissionUnderLock(providerStarted);
            // Added under the same lock as the admission check, so disposal's snapshot includes
            // every admitted operation.
            var operation = new Operation(policySensitive, token);
            operations.Add(operation);
            return operation;
        }
    }

    private void RequireOperationAdmissionUnderLock(bool providerStarted = false)
    {
        ObjectDisposedException.ThrowIf(disposal is not null, this);
        if (operationSuspension is not { } suspension) return;
        if (!providerStarted) throw new InvalidOperationException(
            "Session operations are suspended. Retry after operations resume.");
        // Recorded on the suspension instead of rejecting, so work already under way at the
        // provider is still tracked.
        suspension.ProviderTurnObserved = true;
    }

    /// <summary>Disables the callback, waits out a running callback, then removes and settles its operation.</summary>
    private async Task EndOperationAsync(Operation operation)
    {
        Task callbacks;
        lock (guard)
        {
            // `Completing` is set under the lock before the callbacks task is read, so no new
            // callback can start after this snapshot.
            operation.Completing = true;
            callbacks = operation.CancellationCallbacks ?? Task.CompletedTask;
        }
        // A failing callback is only logged, so the operation is still removed and settled.
        try { await callbacks.ConfigureAwait(false); }
        catch (Exception failure) { Log.Error(failure, "Session {SessionId} cancellation callback failed", Id); }
        finally
        {
            // Disposed only after the callbacks finished, so none of them touch a disposed source.
            operation.Cancellation.Dispose();
            lock (guard)
            {
                operations.Remove(operation);
                // Settled after removal, so `DisposeAsync` and `WaitForRunningOperationsAsync`
                // resume only once the operation is gone.
                operation.Settled.TrySetResult();
            }
        }
    }
}
