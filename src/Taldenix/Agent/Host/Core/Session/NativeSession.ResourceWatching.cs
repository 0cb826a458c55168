/*
 * Tracks the background resources and self-started turns that a live runtime session reports, and
 * makes them available to the rest of the host. WatchResources starts one reader task per runtime
 * that supports observation. ReadResourcesAsync sends each observed event to RecordResource,
 * RecordOutput, BeginProviderTurn or ForwardProviderEvent, and EndWatch marks everything the watch
 * owned as no longer live when the feed stops. Each change replaces the immutable resourceView
 * under guard through PublishResources, and subscribers are notified outside the lock. A
 * runtime-started turn passes runGate and AdmitProviderTurnAsync before it runs, and each admitted
 * run resets the usage and context readings.
 */
using Taldenix.Common.Git;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using System.Collections.Immutable;
using LlmAgentContextStatus = Taldenix.Inference.Connect.LLM.LlmAgentContextStatus;
using InferenceMirror = Taldenix.Agent.Host.Core.Inference.InferenceMirror;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using LlmAgentCapabilities = Taldenix.Inference.Connect.LLM.LlmAgentCapabilities;
using LlmOperationSupport = Taldenix.Inference.Connect.LLM.LlmOperationSupport;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class NativeSession : IAgentSession, IChangeNotifier, IAsyncDisposable, IAgentHost {
    /// <summary>
    /// Events are dropped when no turn is open or when they belong to a different turn id. The
    /// completed event is written before the channel is completed, so readers see it as the last
    /// item. Clearing Turn then causes later events with the same id to be dropped.
    /// </summary>
    private static void ForwardProviderEvent(ResourceWatch watch, LlmAgentEvent item) {
        var turn = watch.Turn;
        if (turn is null || item.TurnId != turn.Started.TurnId)
            return;
        turn.Events.Writer.TryWrite(item);
        if (item is not LlmAgentTurnCompletedEvent) return;
        turn.Events.Writer.TryComplete();
        watch.Turn = null;
    }

    private async Task RunProviderTurnAsync(ResourceWatch watch, ProviderTurn turn, Operation operation) {
        // Records whether runGate was actually acquired, so the finally block releases it only
        // then. A cancellation while waiting must not release a slot that was never taken.
        var gated = false;

        try {
            var cancellationToken = operation.Cancellation.Token;
            try {
                await runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                gated = true;
                var runId = await AdmitProviderTurnAsync(watch, cancellationToken).ConfigureAwait(false);
                // A null run id means the session was disposed, left Ready/Busy, or swapped its
                // agent while waiting. The turn is then dropped without running.
                if (runId is not { } admittedRunId) return;
                await RunAdmittedProviderTurnAsync(watch, turn, admittedRunId, cancellationToken)
                    .ConfigureAwait(false);
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                // Only a cancellation of this operation's own token interrupts the runtime's turn.
                // Any other OperationCanceledException falls to the outer handler and is reported
                // as a failure.
                await InterruptProviderTurnAsync(watch, turn).ConfigureAwait(false);
            }
        } catch (Exception error) {
            Serilog.Log.Error(
                "Session {SessionId} could not run the runtime's own turn: {Shape}",
                Id,
                ExceptionLogText.Shape(error));
            ReportFailure("The runtime's own turn could not run. It failed " + ExceptionLogText.Cause(error));
        } finally {
            // The gate is released before EndOperationAsync runs, so it is already free if ending
            // the operation throws.
            if (gated) runGate.Release();
            await EndOperationAsync(operation).ConfigureAwait(false);
        }
    }

    private async Task<Guid?> AdmitProviderTurnAsync(ResourceWatch watch, CancellationToken cancellationToken) {
        // Loops until the session settles with an execution context or can no longer take this
        // turn.
        while (true) {
            Task waiter;
            lock (guard) {
                // Rejects the turn if disposal has begun, if the status is anything but Ready or
                // Busy, or if the session now holds a different agent from the one that started
                // the turn.
                if (disposal is not null || (Status is not SessionStatus.Ready and not SessionStatus.Busy)
                    || !ReferenceEquals(agent, watch.Agent))
                    return null;
                // Admission marks the session busy, records a new run identity for the current
                // model and context, clears the previous run's usage and bumps the context
                // generation. All of this happens inside the same lock as the checks.
                if (SettledUnderLock && executionContext is { } context) {
                    var runId = Guid.NewGuid();
                    Busy = true;
                    currentRun = new SessionRunIdentity(runId, context.Configuration.Model, context.Id, null, null, null,
                        preparedBinding?.AgentCapabilities);
                    usage = null;
                    InvalidateContextReadingUnderLock();
                    return runId;
                }
                // A completed idle source is replaced with a fresh one, so the waiter blocks until
                // the next signal instead of returning at once and spinning. Continuations run
                // asynchronously, so whoever completes the source does not resume this loop
                // inline.
                if (idle.Task.IsCompleted)
                    idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                waiter = idle.Task;
            }
            // The wait happens outside the lock. A cancellation here surfaces to
            // RunProviderTurnAsync as OperationCanceledException.
            await waiter.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task InterruptProviderTurnAsync(ResourceWatch watch, ProviderTurn turn) {
        try {
            // CancellationToken.None is passed because the operation's token is already cancelled
            // by the time this runs. A failed interrupt is only logged, so the caller's cleanup
            // still runs.
            await watch.Agent.InterruptAsync(turn.Started.TurnId, CancellationToken.None).ConfigureAwait(false);
        } catch (Exception error) {
            Serilog.Log.Warning("Could not interrupt the runtime's own turn ({Shape})", ExceptionLogText.Shape(error));
        }
    }

    /// <summary>
    /// Builds the readable reason for a runtime-started turn. A null resource id, or one not found
    /// in the view for this watch's context, yields the generic text. Otherwise the resource's
    /// state picks the message, and any state other than Completed, Failed or Stopped reads as
    /// progress.
    /// </summary>
    private string ProviderTurnReason(ResourceWatch watch, string? resourceId) {
        var resource = resourceId is null
            ? null
            : resourceView.Resources.GetValueOrDefault(new NativeResourceKey(watch.ContextId, resourceId));
        return resource is null
            ? "The runtime continued on its own."
            : resource.Reported.State switch {
                LlmAgentResourceState.Completed => $"Background task '{resource.Reported.Label}' completed.",
                LlmAgentResourceState.Failed => $"Background task '{resource.Reported.Label}' failed.",
                LlmAgentResourceState.Stopped => $"Background task '{resource.Reported.Label}' was stopped.",
                _ => $"Background task '{resource.Reported.Label}' reported progress.",
            };
    }

    /// <summary>
    /// Worker conversations carry no user requests. Other conversations keep only inputs whose
    /// origin is a person.
    /// </summary>
    private AgentUserRequest[] UserRequestsFor(IEnumerable<SessionPromptPart> inputs)
        => Kind == ConversationKind.Worker
            ? []
            : inputs.Where(input => IsPersonInput(input.Origin))
                .Select(input => new AgentUserRequest(input.InputId, input.Text)).ToArray();

    private async Task<ComposedAgentTurnContext?> PrepareRequestContextAsync(
        PluginToolRun? pluginRun,
        string prompt,
        string? baseInstructions,
        IReadOnlyList<AvailableAgentTool> availableTools,
        CoreToolCatalog builtInTools,
        IReadOnlyList<AgentUserRequest> userRequests,
        CancellationToken cancellationToken) {
        // Without a plugin run no context is composed, and callers receive null.
        if (pluginRun is null)
            return null;
        return await pluginTools.ComposeContextAsync(
            pluginRun,
            prompt,
            baseInstructions,
            availableTools,
            builtInTools,
            userRequests,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the current view without the lock. This pairs with the Volatile.Write in
    /// PublishResources, and because every change publishes a whole new view, a reader never sees a
    /// half-applied update.
    /// </summary>
    internal NativeResourceView NativeResources => Volatile.Read(ref resourceView);

    internal ValueTask<IChangeSubscription> SubscribeNativeResourcesAsync(
        Func<bool, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => nativeResourceChanges.SubscribeAsync(callback, cancellationToken);

    internal ValueTask<IChangeSubscription> SubscribeNativeOutputAsync(
        Func<NativeResourceKey, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => nativeOutputReady.SubscribeAsync(callback, cancellationToken);

    /// <summary>
    /// Any value other than Supported or Unsupported maps to Unknown.
    /// </summary>
    internal static OperationSupport ToSupport(LlmOperationSupport support)
        => support switch {
            LlmOperationSupport.Supported => OperationSupport.Supported,
            LlmOperationSupport.Unsupported => OperationSupport.Unsupported,
            _ => OperationSupport.Unknown };

    internal async Task<BackgroundOutputRead> ReadNativeOutputAsync(
        NativeResourceKey key,
        string? cursor,
        CancellationToken cancellationToken) {
        ResourceWatch? owner;
        // The owner is looked up under the lock, but the runtime call itself runs outside it.
        lock (guard) resourceOwners.TryGetValue(key, out owner);
        // No owner means the watch that reported this resource has ended, so its output is
        // reported as unavailable.
        if (owner is null) return BackgroundOutputUnavailable(EndedRuntime);
        LlmAgentResourceOutput read;
        try { read = await owner.Agent.ReadResourceOutputAsync(key.ResourceId, cursor, cancellationToken).ConfigureAwait(false); }
        catch (ObjectDisposedException) { return BackgroundOutputUnavailable(EndedRuntime); }
        // On a gap the resource is flagged StartEvicted. Later gaps leave the view untouched
        // because the flag is already set.
        if (read.Status == LlmAgentResourceOutputStatus.Gap) {
            lock (guard) {
                var found = resourceView.Resources.GetValueOrDefault(key);
                if (found is not null && !found.StartEvicted) PublishResources(resourceView with
                    { Resources = resourceView.Resources.SetItem(key, found with { StartEvicted = true }) });
            }
        }
        // The last arm covers Unsupported and any unrecognised status, and it returns no cursors.
        return read.Status switch {
            LlmAgentResourceOutputStatus.Data => new BackgroundOutputRead(
                BackgroundOutputStatus.Data, read.Data, BackgroundOutputChannel.Combined,
                read.NextCursor, read.EarliestCursor, read.Closed, null),
            LlmAgentResourceOutputStatus.NoData => new BackgroundOutputRead(
                BackgroundOutputStatus.NoData, ReadOnlyMemory<byte>.Empty, BackgroundOutputChannel.Combined,
                read.NextCursor, read.EarliestCursor, read.Closed, null),
            LlmAgentResourceOutputStatus.Gap => new BackgroundOutputRead(
                BackgroundOutputStatus.Gap, read.Data, BackgroundOutputChannel.Combined,
                read.NextCursor, read.EarliestCursor, read.Closed,
                "Output before the earliest retained cursor was discarded."),
            _ => new BackgroundOutputRead(
                BackgroundOutputStatus.Unsupported, ReadOnlyMemory<byte>.Empty, BackgroundOutputChannel.Combined, null, null, read.Closed,
                "The runtime does not retain this resource's output.") };
    }

    internal async Task<BackgroundStopResult> StopNativeResourceAsync(
        NativeResourceKey key,
        CancellationToken cancellationToken) {
        ResourceWatch? owner;
        lock (guard) resourceOwners.TryGetValue(key, out owner);
        // Without an owner the result is Unknown rather than Failed, since no runtime is left to
        // ask.
        if (owner is null) return new(BackgroundStopStatus.Unknown, EndedRuntime);
        LlmAgentResourceStopStatus stopped;
        try { stopped = await owner.Agent.StopResourceAsync(key.ResourceId, cancellationToken).ConfigureAwait(false); }
        catch (ObjectDisposedException) { return new(BackgroundStopStatus.Unknown, EndedRuntime); }
        // Only an accepted request changes the view. Exited, Unsupported and Failed results are
        // passed back without touching it.
        if (stopped == LlmAgentResourceStopStatus.Requested)
        {
            bool changed;
            lock (guard)
            {
                changed = false;
                var found = resourceView.Resources.GetValueOrDefault(key);
                // StopRequested is set only on a live resource that has not ended and is not
                // already flagged, so repeated stops publish and notify at most once.
                if (found is { Live: true, StopRequested: false } && found.Reported.Ended is null)
                {
                    PublishResources(resourceView with { Resources = resourceView.Resources.SetItem(key,
                        found with { StopRequested = true }) });
                    changed = true;
                }
            }
            if (changed) RaiseResources();
        }
        return stopped switch {
            LlmAgentResourceStopStatus.Requested => new(BackgroundStopStatus.Requested, null),
            LlmAgentResourceStopStatus.Exited => new(BackgroundStopStatus.Exited, null),
            LlmAgentResourceStopStatus.Unsupported => new(BackgroundStopStatus.Unsupported, "The runtime cannot stop this resource."),
            LlmAgentResourceStopStatus.Failed => new(BackgroundStopStatus.Failed, "The runtime did not accept the stop request."),
            _ => new(BackgroundStopStatus.Unknown, "The runtime does not know this resource.") };
    }

    /// <summary>
    /// Called with a bound runtime session. It publishes whether that runtime reports its own
    /// background work, and when observation is supported and an execution context exists, it
    /// starts a watch that reads the runtime's event feed.
    /// </summary>
    private void WatchResources(ILlmAgentSession live, LlmAgentCapabilities capabilities) {
        ResourceWatch watch;
        lock (guard) {
            // A runtime that has already been replaced gets neither a coverage update nor a watch.
            if (!ReferenceEquals(agent, live)) return;
            var (coverage, note) = capabilities.ResourceObservation switch {
                LlmOperationSupport.Supported => (OperationSupport.Supported, null),
                LlmOperationSupport.Unsupported => (OperationSupport.Unsupported, "This runtime does not report its own background work."),
                _ => (OperationSupport.Unknown, "Whether this runtime reports its own background work is not measured.") };
            PublishResources(resourceView with { Coverage = coverage, Diagnostic = note });
            if (capabilities.ResourceObservation == LlmOperationSupport.Supported
                    && executionContext?.Id is { } contextId) {
                watch = new ResourceWatch(live, contextId);
                // Task.Run keeps the feed loop off the caller's thread. The task is stored on the
                // watch so EndResourceWatchAsync can await it.
                watch.Reading = Task.Run(() => ReadResourcesAsync(watch));
                resourceWatches.Add(watch);
            }
        }
        // Subscribers hear about the coverage change even when no watch was started.
        RaiseResources();
    }

    private async Task ReadResourcesAsync(ResourceWatch watch) {
        try {
            // Resource and output events update the view, and turn-start events open a provider
            // turn. Every other event is offered to the open turn.
            await foreach (var item in watch.Agent.ObserveAsync().ConfigureAwait(false)) {
                if (item is LlmAgentResourceEvent resource) RecordResource(watch, resource.Resource);
                else if (item is LlmAgentResourceOutputEvent output) RecordOutput(watch, output);
                else if (item is LlmAgentProviderTurnStartedEvent started) BeginProviderTurn(watch, started);
                else ForwardProviderEvent(watch, item);
            }
        } catch (Exception error) {
            Serilog.Log.Warning(
                "Session {SessionId} runtime resource feed failed ({Shape})",
                Id,
                ExceptionLogText.Shape(error));
        } finally {
            // EndWatch runs whether the feed completes or throws, so resources owned by this watch
            // are marked not live.
            EndWatch(watch);
        }
    }

    private void RecordResource(ResourceWatch watch, LlmAgentResource reported) {
        var key = new NativeResourceKey(watch.ContextId, reported.ResourceId);
        lock (guard) {
            // Updates that arrive after the watch ended are ignored, so a finished watch cannot
            // make resources live again.
            if (watch.Ended) return;
            var old = resourceView.Resources.GetValueOrDefault(key);
            resourceOwners[key] = watch;
            // The first report stamps the resource with the current run id, and later reports keep
            // it. For example, a resource first seen during run A and updated during run B stays
            // attributed to A. StopRequested survives only while the runtime reports no end, and
            // StartEvicted and LatestCursor carry over.
            var next = resourceView with { Resources = resourceView.Resources.SetItem(key, new NativeResource(
                key, reported, old?.RunId ?? currentRun?.RunId, true,
                old?.StopRequested == true && !reported.Ended.HasValue,
                old?.StartEvicted ?? false, old?.LatestCursor)) };
            PublishResources(next);
        }
        RaiseResources();
    }

    private void RecordOutput(ResourceWatch watch, LlmAgentResourceOutputEvent output) {
        var key = new NativeResourceKey(watch.ContextId, output.ResourceId);
        lock (guard) {
            // Output for a resource that is not yet in the view is ignored and sends no
            // notification.
            if (watch.Ended || resourceView.Resources.GetValueOrDefault(key) is not { } resource) return;
            PublishResources(resourceView with { Resources = resourceView.Resources.SetItem(key,
                resource with { LatestCursor = output.LatestCursor }) });
        }
        // Subscribers receive the key of the resource with new output, sent after the lock is
        // released.
        nativeOutputReady.SendAsync(key, Id);
    }

    private void EndWatch(ResourceWatch watch) {
        // Completing an open turn's channel lets its readers finish instead of waiting for a
        // completion event that can no longer arrive.
        watch.Turn?.Events.Writer.TryComplete();
        watch.Turn = null;
        lock (guard) {
            // Once Ended is set under the lock, RecordResource and RecordOutput stop changing the
            // view for this watch.
            watch.Ended = true;
            var next = resourceView.Resources;
            // Iterates over a copy because entries are removed from resourceOwners inside the
            // loop.
            foreach (var (key, owner) in resourceOwners.ToArray()) {
                if (!ReferenceEquals(owner, watch)) continue;
                resourceOwners.Remove(key);
                var old = next[key];
                // Resources that had not ended get state Unknown, since they can no longer be
                // observed, while ended ones keep their final report. Live and StopRequested are
                // cleared in both cases.
                next = next.SetItem(key, old with { Live = false, StopRequested = false,
                    Reported = old.Reported.Ended is null
                        ? old.Reported with { State = LlmAgentResourceState.Unknown }
                        : old.Reported });
            }
            // All of the watch's resources change in one published view.
            PublishResources(resourceView with { Resources = next });
        }
        RaiseResources();
    }

    /// <summary>
    /// Waits for a released runtime's reader, including its EndWatch, to finish before forgetting
    /// the watch. The await happens outside the lock.
    /// </summary>
    private async Task EndResourceWatchAsync(ILlmAgentSession released) {
        ResourceWatch? watch;
        lock (guard) watch = resourceWatches.Find(item => ReferenceEquals(item.Agent, released));
        // A runtime that never got a watch, such as one without resource observation, returns at
        // once.
        if (watch is null) return;
        await watch.Reading.ConfigureAwait(false);
        lock (guard) resourceWatches.Remove(watch);
    }

    private void ClearResourceCoverage() {
        lock (guard) {
            // Coverage is reset only when no agent is bound. Otherwise nothing is published or
            // notified.
            if (agent is not null) return;
            PublishResources(resourceView with { Coverage = OperationSupport.Unknown, Diagnostic = NoRuntime });
        }
        RaiseResources();
    }

    /// <summary>
    /// Callers change the view under guard. The volatile write lets NativeResources read it without
    /// the lock.
    /// </summary>
    private void PublishResources(NativeResourceView next) => Volatile.Write(ref resourceView, next);

    private void RaiseResources() => nativeResourceChanges.SendAsync(true, Id);

    /// <summary>
    /// Snapshots the usage and context readings for a handoff, converting usage and context status
    /// to SDK types only when they are present. It expects guard to be held, since these fields
    /// change under that lock.
    /// </summary>
    private SessionObservationsHandoff ObservationsUnderLock()
        => new(tokenSummary,
            usage is null ? null : InferenceMirror.ToSdk(usage),
            contextStatus is null ? null : InferenceMirror.ToSdk(contextStatus),
            contextReading,
            contextGeneration);
    private async Task BeginUsageRunAsync(
        Guid runId,
        bool native,
        UsagePurpose purpose,
        CancellationToken cancellationToken) {
        // Requires an admitted run identity. Without one it throws before anything is recorded.
        var identity = CurrentRun ?? throw new InvalidOperationException("Usage needs an admitted run.");
        var operation = new UsageOperation(
            runId,
            Owner,
            null,
            purpose,
            identity.ExecutionContextId,
            identity.Model.Route,
            native);
        var recorder = new UsageRecorder(store, operation);
        // The recorder is installed only after BeginAsync succeeds, so a failed begin leaves the
        // previous activeUsage in place. usageWriteFailed is reset for the new recorder.
        await recorder.BeginAsync(cancellationToken).ConfigureAwait(false);
        lock (guard) {
            activeUsage = recorder;
            usageWriteFailed = false;
        }
    }

    private async Task RefreshUsageAsync(CancellationToken cancellationToken) {
        try {
            var durable = await store.ReadUsageAsync(Owner, cancellationToken).ConfigureAwait(false);
            lock (guard) tokenSummary = durable;
        } catch (Exception error) when (error is not OperationCanceledException) {
            lock (guard) {
                tokenSummary = TokenUsageSummary.Unavailable;
                ErrorMessage = "Reading the session's usage failed " + ExceptionLogText.Cause(error);
            }
            Serilog.Log.Warning(error, "Usage read failed for {SessionId}", Id);
        }
    }

    /// <summary>
    /// Clears the context status and replaces the reading with an Unavailable one stamped with the
    /// new generation, so the reading and the counter agree.
    /// </summary>
    private void InvalidateContextReadingUnderLock() {
        // The checked increment throws on overflow instead of wrapping around to earlier
        // generation values.
        contextGeneration = checked(contextGeneration + 1);
        contextStatus = null;
        contextReading = ContextUsageSnapshot.Unavailable with { Generation = contextGeneration };
    }
}
