/*
 * Runs an on-demand compaction of the session's model context through the provider's native
 * compaction, outside a normal turn. Under the session guard it checks that no work is unsettled
 * and that a model is requested, then marks the session busy and publishes an idle model
 * preparation. It then waits for admission, composes the idle run options (policy, instructions
 * and, when a plugin host exists, a plugin tool run) and opens an idle inference lane. The
 * provider's compacted result is billed through a usage recorder, committed to the store and
 * announced with a compaction notice. Nested finally blocks release the tool run and end the idle
 * operation even if refreshing usage or the context reading throws.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Serilog;

using InferenceSupport = Taldenix.Inference.Common.InferenceSupport;
using LlmAgentContext = Taldenix.Inference.Connect.LLM.LlmAgentContext;
namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class NativeSession : IAgentSession, IChangeNotifier, IAsyncDisposable, IAgentHost
{
    public async Task<SessionCompactionResult> CompactNowAsync(
        LlmAgentContextPolicy contextPolicy,
        Task? admissionReleased = null,
        CancellationToken cancellationToken = default)
    {
        // Thrown before BeginOperation, so a null policy starts no operation and runs none of the
        // cleanup below.
        ArgumentNullException.ThrowIfNull(contextPolicy);
        var operation = BeginOperation(cancellationToken);
        // One id ties the usage entry, the plugin tool run and the idle options to this
        // compaction; results carry it only once preparation exists.
        var operationId = Guid.NewGuid();
        // Stays null until the guarded checks pass; Reject and the outer finally use that to tell
        // an early rejection (no operation id, no context refresh) from a prepared one.
        IdleModelPreparation? preparation = null;
        // Set only when plugin tools prepare a run, so the finally releases only a run that was
        // actually taken.
        PluginToolRun? toolRun = null;
        try
        {
            try
            {
                AgentRunOptions activeIdleOptions;
                using (guard.EnterScope())
                {
                    // Unsettled work gives Deferred, which is kept apart from the Unsupported
                    // outcome for a missing workspace or requested model.
                    if (!SettledUnderLock)
                        return Reject(SessionCompactionStatus.Deferred, "The session has unsettled work.");
                    if (Workspace.Length == 0 ||
                        RequestedModelUnderLock() is not { } requestedModel)
                        return Reject(SessionCompactionStatus.Unsupported, "A ready model is required.");
                    // Publishing the preparation and setting Busy in the same guard scope as the
                    // checks means no other work can start between the settled check and the
                    // session becoming busy.
                    preparation = new(requestedModel, modelRequestRevision, operation,
                        null, null);
                    idleModelPreparation = preparation;
                    Busy = true;
                    InvalidateContextReadingUnderLock();
                    ErrorMessage = null;
                    activeIdleOptions = IdleOptionsUnderLock(
                        operationId,
                        requestedModel,
                        contextPolicy);
                }
                // Admission may wait on admissionReleased; the returned token, not
                // cancellationToken, drives every later cancellable step.
                var cancellation = await AwaitIdleAdmissionAsync(operation, admissionReleased)
                    .ConfigureAwait(false);
                var idleOptions = await ComposeIdleOptionsAsync(
                    activeIdleOptions,
                    cancellation).ConfigureAwait(false);
                // The policy is resolved before binding because BindIdlePreparationAsync takes the
                // resolved Policy.
                activeIdleOptions = AgentSessionRunner.WithResolvedPolicy(
                    idleOptions);
                var (boundPreparation, idleAbilities) = await BindIdlePreparationAsync(
                    preparation,
                    activeIdleOptions.Policy,
                    cancellation).ConfigureAwait(false);
                // The bound preparation supplies the model route used for the usage record below.
                preparation = boundPreparation;
                activeIdleOptions = await WithComposedInstructionsAsync(
                        activeIdleOptions,
                        idleAbilities,
                        cancellation).ConfigureAwait(false);

                // Without a plugin host, PluginTools stays unset and AvailableTools below is built
                // with a null plugin snapshot.
                if (pluginTools is not null)
                {
                    var pluginRun = await pluginTools.PrepareAsync(
                            Id,
                            operationId,
                            cancellation).ConfigureAwait(false);
                    toolRun = pluginRun;
                    using (guard.EnterScope())
                    {
                        // Registering the run and swapping in the run's policy happen under one
                        // guard scope, so idleModelPreparation never shows the plugin policy
                        // without the run being listed in toolRuns.
                        toolRuns.Add(toolRun);
                        preparation = preparation with
                        {
                            Policy = toolRun.Policy
                        };
                        idleModelPreparation = preparation;
                    }
                    var pluginModelTools = ToolDefinitions.AvailableTools(
                        activeIdleOptions.BuiltInTools,
                        toolRun.Snapshot,
                        idleAbilities.HostTools);
                    var pluginIdleOptions = activeIdleOptions with
                    {
                        PluginTools = toolRun,
                        Mode = toolRun.Mode,
                        Context = WithSessionScope(toolRun, activeIdleOptions.Context)
                    };
                    // Composed with an empty string and an empty collection; only the Instructions
                    // of the result are kept.
                    var composed = await pluginTools.ComposeContextAsync(
                        toolRun,
                        string.Empty,
                        activeIdleOptions.Instructions,
                        pluginModelTools,
                        activeIdleOptions.BuiltInTools,
                        [],
                        cancellation).ConfigureAwait(false);
                    pluginIdleOptions = pluginIdleOptions with { Instructions = composed.Instructions };
                    activeIdleOptions = pluginIdleOptions;
                }
                idleOptions = activeIdleOptions;

                // Cancellation is checked after reconciling the run policy and before the lane
                // opens, so a cancel during composition stops before any provider call.
                ReconcileRunPolicy();
                cancellation.ThrowIfCancellationRequested();
                var preparedOptions = idleOptions with
                {
                    UseTools = idleAbilities.HostTools
                };
                // Recomputed from the final options, so the plugin snapshot appears only when a
                // plugin run was attached above.
                preparedOptions = preparedOptions with { AvailableTools =
                    ToolDefinitions.AvailableTools(
                        idleOptions.BuiltInTools,
                        idleOptions.PluginTools?.Snapshot,
                        idleAbilities.HostTools) };
                idleOptions = preparedOptions;
                var (session, capabilities) = await PrepareIdleLaneAsync(
                        idleAbilities,
                        idleOptions,
                        cancellation).ConfigureAwait(false);
                // Only an explicit Unsupported is rejected here, before any usage record begins;
                // other support levels go on to try the call.
                if (capabilities.SupportsCompactNow ==
                    InferenceSupport.Unsupported)
                {
                    return Reject(SessionCompactionStatus.Unsupported,
                        "The provider does not support native compaction.");
                }

                // The record is tagged as native compaction and routed by the bound preparation's
                // model.
                var usage = new UsageRecorder(
                    store,
                    new UsageOperation(
                        operationId,
                        Owner,
                        ParentRunId: null,
                        ExecutionContextId: executionContext!.Id,
                        Route: preparation.Model.Route,
                        Purpose: UsagePurpose.Compaction,
                        Native: true));
                await usage.BeginAsync(cancellation).ConfigureAwait(false);
                LlmAgentCompactedEvent? compacted;
                try
                {
                    ShowCompactionStage("Summarizing earlier messages");
                    compacted = await session.CompactNowAsync(cancellation).ConfigureAwait(false);
                    // A null event means nothing was compacted; the finally still settles the
                    // usage record begun above.
                    if (compacted is null)
                    {
                        return Reject(SessionCompactionStatus.Unsupported,
                            "There is no model context to compact.");
                    }
                    // Dispatch and record use the provider's request id, so the usage entry
                    // matches the compaction request. A compaction that reports no usage records none.
                    await usage.DispatchAsync(compacted.RequestId, cancellation).ConfigureAwait(false);
                    if (InferenceMirror.Optional(compacted.Usage, InferenceMirror.ToSdk) is { } spent)
                        await usage.RecordAsync(compacted.RequestId, spent).ConfigureAwait(false);
                    if (executionContext is { } previousContext)
                    {
                        LlmAgentContext? adopted = null;
                        NativeContextHandle? nativeContext = null;
                        // Native capture is used when the provider supports it; otherwise the
                        // event's cloned context, if any, is adopted into the conversation and
                        // captured from there.
                        if (capabilities.SupportsContextCapture !=
                            InferenceSupport.Unsupported)
                        {
                            ShowCompactionStage("Applying the compacted context");
                            (adopted, nativeContext) = await CaptureNativeContextAsync(
                                session,
                                capabilities).ConfigureAwait(false);
                        }
                        else if (compacted.Context is { } cloned)
                        {
                            AdoptCompactedContext(cloned);
                            adopted = conversation.Capture();
                        }
                        // Computed even when nothing was captured, so a commit can happen solely
                        // to clear the native handle.
                        var clearsNative =
                            await ClearsNativeHandleAsync(session, previousContext).ConfigureAwait(false);
                        if ((adopted is not null || nativeContext is not null) ||
                            clearsNative)
                        {
                            // The commit carries the store version and selection revision it was
                            // built against, plus either the settled conversation payload, the
                            // captured native handle, or neither.
                            var commit = new ContextCommit(
                                ExecutionContextId: previousContext.Id,
                                ExpectedStoreVersion: previousContext.StoreVersion,
                                Configuration: previousContext.Configuration,
                                Context: adopted is null
                                    ? null
                                    : SessionPayloads.Settled(codec, adopted),
                                NativeHandle: nativeContext,
                                ExpectedSelectionRevision: selectionRevision,
                                HistoryBeforeTurnId: null)
                            {
                                ClearsNativeHandle = clearsNative
                            };
                            // CancellationToken.None keeps the store update from being abandoned
                            // by a cancel that arrives after the provider has already compacted;
                            // ObserveContextCommit receives the store's answer.
                            ObserveContextCommit(
                                commit,
                                await store.CommitContextAsync(
                                    commit,
                                    CancellationToken.None).ConfigureAwait(false));
                        }
                    }
                    // The notice is added even when there was no execution context to commit to.
                    await AddAsync("compaction", ReplacementNotice(compacted),
                        CancellationToken.None).ConfigureAwait(false);
                    // Success also goes through Reject, the single result builder.
                    return Reject(SessionCompactionStatus.Applied, null);
                }
                finally
                {
                    ShowCompactionStage(string.Empty);
                    // Settling runs on every path past BeginAsync, including the no-context
                    // rejection and any exception.
                    await usage.SettleAsync(true, null).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller instead of becoming a Failed result.
                throw;
            }
            catch (Exception caught)
            {
                // The message goes both to ErrorMessage and to the diagnostic;
                // NotSupportedException maps to Unsupported, anything else to Failed.
                ErrorMessage = caught.Message;
                Log.Warning("Compaction failed for {SessionId}: {Shape}", Id,
                    ExceptionLogText.Shape(caught));
                return Reject(
                    caught is NotSupportedException
                        ? SessionCompactionStatus.Unsupported
                        : SessionCompactionStatus.Failed,
                    caught.Message);
            }
        }
        finally
        {
            try
            {
                // Each cleanup step sits in its own finally, so a throw here still lets the tool
                // run release and the idle operation end.
                await RefreshUsageAsync(CancellationToken.None).ConfigureAwait(false);
                // Only a prepared operation invalidated the reading and set Busy, so only then is
                // the reading invalidated again and recomputed.
                if (preparation is not null)
                {
                    using (guard.EnterScope())
                        InvalidateContextReadingUnderLock();
                    await RefreshContextReadingAsync(
                        CancellationToken.None).ConfigureAwait(false);
                }
            }
            finally
            {
                try
                {
                    if (toolRun is not null)
                        await ReleaseToolRunAsync(toolRun).ConfigureAwait(false);
                }
                finally
                {
                    // Told whether preparation happened, since only then was the session marked
                    // busy and a preparation published.
                    await EndIdleOperationAsync(
                        operation,
                        preparation is not null).ConfigureAwait(false);
                }
            }
        }

        // Every outcome is reported through here; a failure of a prepared operation also sets
        // ErrorMessage.
        SessionCompactionResult Reject(SessionCompactionStatus status, string? diagnostic)
            => CompactionResult(status, diagnostic, preparation is null ? null : operationId);
    }
}
