/*
 * Prepares a newly requested model while the session is idle, then refreshes the context-usage
 * reading for the bound agent. PrepareRequestedModelAsync marks a pending model change under the
 * guard lock and waits for idle admission. It then composes run options with resolved policy,
 * instructions and tools, prepares the idle lane, and calls RefreshContextReadingAsync. A failure
 * is recorded as Failed or Unsupported only while no newer model request exists, and the operation
 * is ended in the finally block. RefreshContextReadingAsync is serialized through contextRefresh
 * and discards its result if the generation, context or agent changed meanwhile.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common;
using Taldenix.Inference.Connect.LLM;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class NativeSession
{
    public async Task<ModelTransitionSnapshot> PrepareRequestedModelAsync(
        LlmAgentContextPolicy contextPolicy, Task admissionReleased, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var operation = BeginOperation(cancellationToken, false, true);
        IdleModelPreparation? preparation = null;
        try
        {
            try
            {
                AgentRunOptions options;
                using (guard.EnterScope())
                {
                    // Returns the current transition untouched when the session is unsettled, has
                    // no workspace or has no requested model; preparation stays null, so the
                    // operation is ended with false.
                    if (!SettledUnderLock || Workspace.Length == 0 || RequestedModelUnderLock() is not { } requested)
                        return ModelTransition;
                    // The captured modelRequestRevision lets the catch block tell whether a newer
                    // request has superseded this one.
                    preparation = new(requested, modelRequestRevision, operation, null, null);
                    idleModelPreparation = preparation;
                    Busy = true;
                    modelChangeState = ConfigurationChangeState.Pending;
                    modelChangeDiagnostic = null;
                    options = IdleOptionsUnderLock(Guid.Empty, requested, contextPolicy);
                }
                // Options were snapshotted under the lock; everything after this runs outside the
                // lock, using the admission token.
                var token = await AwaitIdleAdmissionAsync(operation, admissionReleased)
                    .ConfigureAwait(false);
                options = AgentSessionRunner.WithResolvedPolicy(
                    await ComposeIdleOptionsAsync(options, token).ConfigureAwait(false));
                (preparation, var abilities) = await BindIdlePreparationAsync(preparation, options.Policy, token)
                    .ConfigureAwait(false);
                options = await WithComposedInstructionsAsync(options, abilities, token)
                    .ConfigureAwait(false);
                // Checked before changing tools, so a cancellation during composition never
                // reaches lane preparation.
                token.ThrowIfCancellationRequested();
                options = options with { UseTools = abilities.HostTools };
                options = options with { AvailableTools = ToolDefinitions.AvailableTools(options.BuiltInTools, null, abilities.HostTools) };
                await PrepareIdleLaneAsync(abilities, options, token).ConfigureAwait(false);
                await RefreshContextReadingAsync(token).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // A null preparation means the failure happened before any change state was
                // written, so the error propagates unrecorded.
                if (preparation is null)
                    throw;
                using (guard.EnterScope())
                {
                    // Only the latest request's state is overwritten: if this preparation captured
                    // revision 3 and a new request moved it to 4, this failure is dropped.
                    if (preparation.Revision == modelRequestRevision)
                    {
                        modelChangeState = error is NotSupportedException
                            ? ConfigurationChangeState.Unsupported : ConfigurationChangeState.Failed;
                        modelChangeDiagnostic = error.Message;
                    }
                }
                // Cancellation is rethrown after being recorded; other errors are swallowed and
                // surface only through modelChangeState, modelChangeDiagnostic and the returned
                // snapshot.
                if (error is OperationCanceledException)
                    throw;
            }
        }
        finally
        {
            // The flag tells the end step whether this call created a preparation.
            await EndIdleOperationAsync(operation, preparation is not null).ConfigureAwait(false);
        }
        return ModelTransition;
    }

    private async Task RefreshContextReadingAsync(CancellationToken cancellationToken)
    {
        await contextRefresh.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ILlmAgentSession? refreshedAgent;
            Guid? refreshedContext;
            long refreshedGeneration;
            using (guard.EnterScope())
            {
                refreshedAgent = agent;
                // Without a model route from the current run or the prepared binding there is
                // nothing to read, so the method returns before marking the reading Updating.
                var refreshedModel = currentRun?.Model.Route ?? preparedBinding?.Model.Route;
                if (refreshedModel is null)
                    return;
                refreshedContext = executionContext?.Id;
                refreshedGeneration = contextGeneration;
                contextReading = contextReading with
                {
                    State = ContextReadingState.Updating
                };
            }
            // Raised after leaving the lock so listeners can observe the Updating state.
            Raise();
            try
            {
                LlmAgentContextStatus? status = null;
                // An agent reporting context status as Unsupported is not queried, which leaves
                // status null and publishes Unavailable.
                if (refreshedAgent is not null
                    && (await refreshedAgent.GetCapabilitiesAsync(cancellationToken).ConfigureAwait(false))
                        .SupportsContextStatus != InferenceSupport.Unsupported)
                {
                    status = await TryGetContextStatusAsync(refreshedAgent, cancellationToken).ConfigureAwait(false);
                }
                using (guard.EnterScope())
                {
                    // The result is applied only if generation, context id and agent instance
                    // still match the snapshot; otherwise a later change owns the reading.
                    if (refreshedGeneration == contextGeneration
                        && refreshedContext == executionContext?.Id && ReferenceEquals(refreshedAgent, agent))
                    {
                        if (status is null)
                            contextReading = ContextUsageSnapshot.Unavailable with { Generation = refreshedGeneration };
                        else
                        {
                            // Reset to Unavailable with the generation first, so
                            // PublishContextUnderLock starts from a clean snapshot.
                            contextReading = ContextUsageSnapshot.Unavailable
                                with { Generation = refreshedGeneration };
                            PublishContextUnderLock(status);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                using (guard.EnterScope())
                {
                    if (refreshedGeneration == contextGeneration)
                    {
                        // Earlier observed values are kept but marked Stale; if nothing was ever
                        // observed, the reading becomes Unavailable.
                        contextReading = contextReading with
                        {
                            State = contextReading.ObservedAt is null
                                ? ContextReadingState.Unavailable : ContextReadingState.Stale
                        };
                    }
                }
                Log.Debug("Context statistics unavailable for {SessionId} {Shape}",
                    Id, ExceptionLogText.Shape(error));
            }
            // Raised after both a successful and a failed read, but not after the early return
            // above.
            Raise();
        }
        finally
        {
            contextRefresh.Release();
        }
    }
}
