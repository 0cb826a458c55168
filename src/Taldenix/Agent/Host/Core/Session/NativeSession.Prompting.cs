/*
 * Handles the prompting side of a native session: restoring persisted state, starting and
 * reconfiguring the runtime, turning prompt parts into role-labelled text, preparing tools for a
 * run, and settling a finished run into a stored context commit. Shared mutable state such as
 * Busy, currentRun, toolRuns, retiringAgents, executionContext and the shown transcript is read
 * and written inside guard scopes, while awaits happen outside them. A first StartAsync restores
 * from the store before applying the workspace. Each prompt is validated and prepared, then run
 * inside an operation scope. Settlement releases tools, captures and commits context, clears Busy
 * and then notifies observers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Serilog;
using Taldenix.Common.Workspaces;
using Taldenix.Agent.Host.Core;
using LlmAgentCapabilities = Taldenix.Inference.Connect.LLM.LlmAgentCapabilities;

using LlmAgentContext = Taldenix.Inference.Connect.LLM.LlmAgentContext;
using InferenceSupport = Taldenix.Inference.Common.InferenceSupport;
namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class NativeSession : IAgentSession
{
    /// <summary>
    /// Reads usage, the recent turns, the current context and attention from the store, decodes the
    /// context into a staging conversation, retires the live agent, and then swaps all in-memory
    /// state in one locked step. Busy is held for the whole restore so admission refuses prompts
    /// meanwhile.
    /// </summary>
    private async Task RestoreCoreAsync(Operation operation, SessionObservationsHandoff? handoffObservations = null)
    {
        // Set only after this call takes Busy, so a call refused because another owner holds Busy
        // does not clear that owner's flag in the finally block.
        var admitted = false;
        try
        {
            using (guard.EnterScope())
            {
                if (Busy)
                {
                    throw new InvalidOperationException("A busy session cannot be restored.");
                }

                admitted = true;
                Busy = true;
                // Cached usage and the context reading are discarded before any reads, so nothing
                // from the previous state survives the restore.
                usage = null;
                InvalidateContextReadingUnderLock();
            }

            // Without handoff observations, RefreshUsageAsync does the usage refresh; with them,
            // only the token summary is read and assigned directly under the lock.
            if (handoffObservations is null)
            {
                await RefreshUsageAsync(operation.Cancellation.Token).ConfigureAwait(false);
            }
            else
            {
                var summary = await store.ReadUsageAsync(Owner, operation.Cancellation.Token).ConfigureAwait(false);
                using (guard.EnterScope())
                {
                    tokenSummary = summary;
                }
            }

            // At most 50 recent turns are kept in memory; TotalCount is still the full count,
            // which the offset below depends on.
            var turns = await store.ReadRecentTurnsAsync(Owner, 50, operation.Cancellation.Token).ConfigureAwait(false);
            var selected = await store.ReadCurrentContextAsync(Owner, operation.Cancellation.Token).ConfigureAwait(false);
            var attention = await store.ReadSessionAttentionAsync(Id, HiddenQuestionFamilies, operation.Cancellation.Token).ConfigureAwait(false);
            ObserveAttention(attention);
            var restoredContext = new AgentConversation();
            var portable = selected.Context?.CurrentPortableContext;
            // When no portable context is stored, the conversation restores from an empty
            // LlmAgentContext.
            restoredContext.Restore(portable is not null ? codec.DecodeContext(portable) : new LlmAgentContext());
            // Cancellation is checked after every read but before the live agent is retired, so a
            // cancelled restore leaves the current agent and in-memory state as they were.
            operation.Cancellation.Token.ThrowIfCancellationRequested();
            await RetireAgentAsync().ConfigureAwait(false);
            using (guard.EnterScope())
            {
                conversation.Restore(restoredContext.Capture());
                shown.Clear();
                shown.AddRange(turns.Turns);
                // Counts the older turns not held in memory, e.g. TotalCount 120 with 50 loaded
                // turns gives an offset of 70.
                shownOffset = turns.TotalCount - turns.Turns.Count;
                executionContext = selected.Context;
                preparedModel = selected.Context?.Configuration.Model;
                ResetModelTransitionUnderLock();
                preparedBinding = null;
                // Stored revision that later ContextCommit records carry when a run settles.
                selectionRevision = selected.Revision;
                unconfirmedRunCompletions.Clear();
                // Makes StartCoreAsync skip the restore on later starts.
                restored = true;
            }
        }
        finally
        {
            // Only the call that took Busy releases it and raises a change notification, even when
            // the restore threw.
            if (admitted)
            {
                using (guard.EnterScope())
                {
                    Busy = false;
                }

                Raise();
            }
        }
    }

    public Task StartAsync(string workspace, IReadOnlyList<FileRoot> directories, ModelChoice model,
        string? instructions = null, PermissionMode mode = PermissionMode.Bounded, IReadOnlyList<DenyRule>? rules = null,
        CancellationToken cancellationToken = default) =>
        StartCoreAsync(workspace, directories, model, instructions, mode, rules, cancellationToken);

    private async Task StartCoreAsync(string workspace, IReadOnlyList<FileRoot> directories, ModelChoice model,
        string? instructions, PermissionMode mode, IReadOnlyList<DenyRule>? rules, CancellationToken cancellationToken)
    {
        // The operation spans both the optional restore and the state update, and
        // EndOperationAsync always runs in the finally block.
        var operation = BeginOperation(cancellationToken, false, true);
        try
        {
            operation.Cancellation.Token.ThrowIfCancellationRequested();
            // The first start restores inside this same operation before the workspace is applied.
            if (!restored)
            {
                await RestoreCoreAsync(operation).ConfigureAwait(false);
            }

            using (guard.EnterScope())
            {
                // Checked after the restore has awaited, because disposal may have begun during
                // those awaits.
                ObjectDisposedException.ThrowIf(disposal is not null, this);
                Workspace = workspace;
                // A null or empty directory list falls back to a single primary root at the
                // workspace; a non-empty list is copied so later changes by the caller do not
                // reach Roots.
                Roots = Array.AsReadOnly(directories is { Count: > 0 } ? directories.ToArray() : [new FileRoot(workspace, IsPrimary: true)]);
                Model = model;
                ResetModelTransitionUnderLock();
                Instructions = instructions;
                Mode = mode;
                // A null rule list becomes an empty one.
                Rules = rules ?? [];
            }

            Raise();
        }
        finally
        {
            await EndOperationAsync(operation).ConfigureAwait(false);
        }
    }

    public async Task ApplyProjectAsync(
        IReadOnlyList<FileRoot> directories,
        IReadOnlyList<DenyRule> rules,
        string? instructions,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var operation = BeginOperation(cancellationToken, false, false);
        Action? notify;
        try
        {
            // The notification returned here is held until after EndOperationAsync, so observers
            // are raised outside the operation.
            notify = ApplySavedProject(directories, rules, instructions);
        }
        finally
        {
            await EndOperationAsync(operation).ConfigureAwait(false);
        }

        notify?.Invoke();
    }

    /// <summary>
    /// Returns null when the session is disposing, so nothing is notified; otherwise it returns
    /// Raise for the caller to invoke once it has left any scope of its own.
    /// </summary>
    internal Action? ApplySavedProject(
        IReadOnlyList<FileRoot> directories,
        IReadOnlyList<DenyRule> rules,
        string? instructions)
    {
        ArgumentNullException.ThrowIfNull(directories);
        ArgumentNullException.ThrowIfNull(rules);
        using (guard.EnterScope())
        {
            if (disposal is not null)
            {
                return null;
            }

            ApplyProjectUnderLock(directories, rules, instructions);
        }

        // Runs after the lock is released so the run policy is reconciled against the new roots
        // and rules.
        ReconcileRunPolicy();
        return Raise;
    }

    private void ApplyProjectUnderLock(IReadOnlyList<FileRoot> directories, IReadOnlyList<DenyRule> rules, string? instructions)
    {
        // Uses the same root fallback as StartCoreAsync but with the current Workspace; rules need
        // no null fallback because ApplySavedProject rejects null.
        Roots = Array.AsReadOnly(directories is { Count: > 0 } ? directories.ToArray() : [new FileRoot(Workspace, IsPrimary: true)]);
        Rules = rules;
        Instructions = instructions;
    }

    public async Task<SessionRunResult> PromptAsync(IReadOnlyList<SessionPromptPart> inputs,
        Func<SessionSubmissionAcknowledgement, ValueTask>? acknowledged = null,
        Func<SessionRunResult, ValueTask<StoredExecutionContext>>? completed = null,
        Guid? runId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        if (inputs.Count == 0)
        {
            throw new ArgumentException("A model submission requires at least one input.", nameof(inputs));
        }
        // A null runId is replaced by a new Guid below, but an explicit empty Guid is refused.
        if (runId == Guid.Empty)
        {
            throw new ArgumentException("A run requires a nonempty identity.", nameof(runId));
        }
        // A session bound to a worker must persist through the caller's completion callback
        // instead of the store commit in CompleteRunAsync.
        if (worker is not null && completed is null)
        {
            throw new ArgumentException("Worker execution requires its owning atomic completion operation.", nameof(completed));
        }

        (SessionPromptPart Input, string Text, string Role)[] prepared = [.. inputs.Select(input =>
        {
            var (text, role) = PrepareInput(input.Text, input.Origin);
            return (input, text, role);
        })];
        var operation = BeginOperation(cancellationToken, false, true);
        try
        {
            return await RunPromptAsync(prepared, acknowledged, completed, runId ?? Guid.NewGuid(), operation.Cancellation.Token).ConfigureAwait(false);
        }
        finally
        {
            await EndOperationAsync(operation).ConfigureAwait(false);
        }
    }

    internal static bool IsPersonInput(InputOrigin origin)
    {
        // A null origin fails this pattern, so it is not a person input.
        return origin is
            { Kind: InputOriginKind.User, WorkerId: null, PluginId: null };
    }

    /// <summary>
    /// Picks a role by checking origins in a fixed order: person input, answered communication,
    /// tool return, background worker, application assignment, and then a fallback. Worker and
    /// application inputs gain a header, with the plugin or feature id written as a quoted JSON
    /// string literal.
    /// </summary>
    private static (string Text, string Role) PrepareInput(string text, InputOrigin? origin)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (IsPersonInput(origin))
        {
            return (text, "user");
        }

        // A communication counts as an answer when it carries either a non-empty question id or a
        // non-empty invocation id.
        if (origin?.Kind == InputOriginKind.Communication
            && (origin.HumanQuestionId is { } questionId && questionId != Guid.Empty
                || origin.InvocationId is { Length: > 0 }))
        {
            return (text, "answer");
        }

        if (origin?.Kind == InputOriginKind.ToolReturn && origin.InvocationId is { Length: > 0 })
        {
            return (text, "answer");
        }

        // Both a non-empty worker id and a non-blank plugin id are needed; a worker origin missing
        // either falls through to the application role without a header.
        if (origin?.Kind == InputOriginKind.Worker && origin is { WorkerId: { } worker, PluginId: { } pluginId }
            && worker != Guid.Empty && !string.IsNullOrWhiteSpace(pluginId))
        {
            var labelled = "Background worker response\n"
                + $"Worker: {worker:D}\n"
                + $"Plugin: {JsonSerializer.Serialize(pluginId)}\n\n"
                + text;
            return (labelled, "worker");
        }

        if (origin?.Kind == InputOriginKind.Application && origin is { Sender: { } sender, PluginId: { } feature })
        {
            var labelled = "Project Session assignment\n"
                + $"Sender: {sender.Id:D}\n"
                + $"Feature: {JsonSerializer.Serialize(feature)}\n\n"
                + text;
            return (labelled, ApplicationRole);
        }

        // Any unmatched origin, including null, keeps its text and gets the application role.
        return (text, ApplicationRole);
    }

    /// <summary>
    /// Returns the first reason a prompt cannot be admitted, or null when it can. An empty
    /// Workspace means StartCoreAsync has not assigned one yet. Runs that are still held in
    /// toolRuns or retiringAgents block admission until they are released.
    /// </summary>
    private string? AdmissionRefusalUnderLock(string text, IReadOnlyList<Attachment>? attachments)
    {
        if (string.IsNullOrWhiteSpace(text) && attachments is not { Count: > 0 })
        {
            return "The prompt has no text and no attachments.";
        }

        if (Workspace.Length == 0)
        {
            return "The session runtime has not been initialized.";
        }

        if (Busy)
        {
            return "The session is already running a turn.";
        }

        if (toolRuns.Count != 0)
        {
            return "The previous turn's tool processes have not been released.";
        }

        if (retiringAgents.Count != 0)
        {
            return "A previous runtime session has not finished closing.";
        }

        return null;
    }

    private async Task BeginAgentRunAsync(Guid runId, ILlmAgentSession live, LlmAgentCapabilities capabilities,
        AgentSubmission submission, UsagePurpose purpose, PluginToolRun? pluginRun, string baseInstructions,
        IReadOnlyList<AvailableAgentTool> availableTools, CoreToolCatalog builtInTools, CancellationToken cancellationToken)
    {
        // The steering run is recorded under the lock before usage tracking starts, so it exists
        // once the usage run is visible.
        using (guard.EnterScope())
        {
            steeringRun = new SteeringRun(runId, live, submission, capabilities, pluginRun, baseInstructions,
                availableTools, builtInTools, cancellationToken);
        }

        await BeginUsageRunAsync(runId, true, purpose, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Settles a finished run in a fixed order: activity, tool release, context capture, counting,
    /// completion and persistence, closing an unfinished native session, refreshing usage and the
    /// context reading, clearing run state, and finally tool returns. Failures in tool cleanup or
    /// capture are collected into captureFailure rather than thrown, so the run always reaches
    /// CompleteRunAsync and Busy is cleared.
    /// </summary>
    private async Task<SessionRunResult> SettleRunAsync(Guid runId, AgentSubmission submission,
        Taldenix.Agent.Sdk.InputRunOutcome outcome, string? diagnostic, PluginToolRun? pluginRun,
        LlmAgentCapabilities? agentCapabilities, NativeTranscript transcript, int beforeCount,
        Func<SessionRunResult, ValueTask<StoredExecutionContext>>? completed)
    {
        await SettleActivityAsync().ConfigureAwait(false);
        ContextCommit? settled = null;
        string? captureFailure = null;
        if (pluginRun is not null)
        {
            try
            {
                await ReleaseToolRunAsync(pluginRun).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only the exception type name goes into the diagnostic; the log records the
                // exception shape.
                captureFailure = "Tool process cleanup failed (" + ex.GetType().Name + ").";
                Log.Error("Session {SessionId} run {RunId} tool cleanup failed ({Shape})", Id, runId, ExceptionLogText.Shape(ex));
            }
        }

        try
        {
            // A rejected submission produces no context commit; an accepted one commits even when
            // no live agent was available to capture from, with a null payload and handle.
            if (submission.Acceptance != InputAcceptance.Rejected)
            {
                var context = executionContext;
                if (context is not null)
                {
                    LlmAgentContext? captured = null;
                    NativeContextHandle? handle = null;
                    var clearsNativeHandle = false;
                    var live = agent;
                    if (live is not null && agentCapabilities is not null)
                    {
                        (captured, handle) = await CaptureNativeContextAsync(live, agentCapabilities, submission.TurnId, transcript).ConfigureAwait(false);
                        clearsNativeHandle = await ClearsNativeHandleAsync(live, context).ConfigureAwait(false);
                    }

                    settled = new ContextCommit(context.Id, context.StoreVersion, context.Configuration,
                        captured is null ? null : SessionPayloads.Settled(codec, captured), handle, selectionRevision, null)
                    {
                        ClearsNativeHandle = clearsNativeHandle,
                    };
                }
            }
        }
        catch (Exception ex)
        {
            // Capture errors are appended after any tool cleanup failure, separated by a space.
            captureFailure = captureFailure is null ? ex.Message : captureFailure + " " + ex.Message;
        }

        // Counts tool calls only in the messages added since beforeCount, which is the size of the
        // conversation before this run.
        var toolCallCount = conversation.Messages.Skip(beforeCount).Sum(static message => message.ToolCalls.Count);
        int failedToolResults;
        using (guard.EnterScope())
        {
            toolCalls += toolCallCount;
            // Failed tool results are counted only for messages tagged with this run's id.
            failedToolResults = shown.Count(message => message.Tool is { } tool && tool.RunId == runId && tool.Result.Failed);
        }

        // A usage settlement exists only while a usage run is active, and it is marked complete
        // only for a Completed outcome.
        var usageSettlement = activeUsage is null
            ? null
            : new UsageSettlement(runId, outcome == Taldenix.Agent.Sdk.InputRunOutcome.Completed,
                InferenceMirror.Optional<Taldenix.Inference.Common.LLM.LlmUsage, Taldenix.Agent.Sdk.Inference.LlmUsage>(usage, InferenceMirror.ToSdk),
                usageWriteFailed);
        if (settled is not null)
        {
            // The same usage settlement is attached to the commit, so persisting the commit also
            // carries the usage.
            settled = settled with { Usage = usageSettlement };
        }

        // CompleteRunAsync catches its own failures and reports them through CompletionDiagnostic
        // instead of throwing.
        var finished = await CompleteRunAsync(runId,
            new SessionRunResult(submission.Acceptance, outcome, diagnostic, submission.ThreadId, submission.TurnId,
                submission.AcknowledgementDiagnostic, settled, captureFailure)
            {
                Usage = usageSettlement,
                Activity = new Taldenix.Agent.Plugin.RunActivity(toolCallCount, failedToolResults),
            },
            completed).ConfigureAwait(false);
        // An unfinished run on a runtime that can capture and interrupt but cannot resume natively
        // has its native session closed, so the next prompt starts a fresh one from the captured
        // context.
        if (outcome != Taldenix.Agent.Sdk.InputRunOutcome.Completed && agentCapabilities is not null
            && agentCapabilities.SupportsContextCapture == InferenceSupport.Supported
            && agentCapabilities.SupportsInterrupt == InferenceSupport.Supported
            && agentCapabilities.SupportsNativeResume != InferenceSupport.Supported)
        {
            await CloseUnfinishedNativeSessionAsync(runId).ConfigureAwait(false);
        }

        // CancellationToken.None lets the refreshes finish even after the run itself was
        // cancelled.
        await RefreshUsageAsync(CancellationToken.None).ConfigureAwait(false);
        await RefreshContextReadingAsync(CancellationToken.None).ConfigureAwait(false);
        TaskCompletionSource? settledRun;
        using (guard.EnterScope())
        {
            activeUsage = null;
            Busy = false;
            currentRun = null;
            // The pending waiter is taken and cleared under the lock and completed outside it, so
            // its continuations never run while the guard is held.
            settledRun = runSettled;
            runSettled = null;
        }

        settledRun?.TrySetResult();
        Raise();
        var toolReturns = ToolReturns;
        if (toolReturns is not null)
        {
            try
            {
                // Tool return settlement failures are only logged, because the run result has
                // already been produced.
                await toolReturns.SettleAsync(Owner, runId, outcome, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error("Session {SessionId} run {RunId} could not settle its tool returns ({Shape})", Id, runId, ExceptionLogText.Shape(ex));
            }
        }

        return finished;
    }

    internal static string OpeningInstructions(string instructions) =>
        "Project instructions for this session\n\n" + instructions;

    /// <summary>
    /// When retiring the agent fails, the failure is logged and no notice is added; otherwise a
    /// notice records that the local session was closed.
    /// </summary>
    private async Task CloseUnfinishedNativeSessionAsync(Guid runId)
    {
        try
        {
            await RetireAgentAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Error("Session {SessionId} run {RunId} could not close its unfinished native session ({Shape})", Id, runId, ExceptionLogText.Shape(ex));
            return;
        }

        await AddAsync("notice",
                "The runtime's local session was closed because the turn did not finish. The provider may still complete work it started. The next prompt resumes this conversation.",
                CancellationToken.None)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Without plugin tools, the policy comes from the worker or is resolved from the mode and
    /// roots, and the inputs are returned unchanged. With plugin tools, a tool run is prepared for
    /// the worker revision or for the session and is attached to the admitted run, and its mode and
    /// session-scoped context are returned.
    /// </summary>
    private async Task<(PermissionMode, AgentToolContext)> PrepareRunToolsAsync(Guid runId, PermissionMode mode,
        AgentToolContext toolContext, Action<PluginToolRun> owned, CancellationToken cancellationToken)
    {
        if (pluginTools is null)
        {
            var policy = worker?.Worker.Policy ?? ExecutionPolicyResolver.Resolve(mode, toolContext.Roots, null, null, null);
            using (guard.EnterScope())
            {
                currentRun = currentRun with { Policy = policy };
            }

            ReconcileRunPolicy();
            cancellationToken.ThrowIfCancellationRequested();
            return (mode, toolContext);
        }

        var stored = worker;
        var run = stored is not null
            ? await pluginTools.PrepareWorkerAsync(Id, stored.Revision, runId, cancellationToken).ConfigureAwait(false)
            : await pluginTools.PrepareAsync(Id, runId, cancellationToken).ConfigureAwait(false);
        // The caller receives the tool run before the ownership check below, so it can release the
        // run even if that check throws.
        owned(run);
        using (guard.EnterScope())
        {
            toolRuns.Add(run);
            var admitted = currentRun;
            // The prepared run must belong to the run still admitted; a different or cleared
            // currentRun throws after the tool run has already been tracked.
            if (admitted is null || admitted.RunId != runId)
            {
                throw new InvalidOperationException("Prepared tools do not belong to the admitted run.");
            }

            currentRun = admitted with { Files = run.Files, Policy = run.Policy };
        }

        ReconcileRunPolicy();
        cancellationToken.ThrowIfCancellationRequested();
        return (run.Mode, WithSessionScope(run, toolContext));
    }

    /// <summary>
    /// The run leaves toolRuns only after disposal succeeds; if DisposeAsync throws, it stays
    /// tracked and admission keeps refusing new prompts.
    /// </summary>
    private async Task ReleaseToolRunAsync(PluginToolRun run)
    {
        await run.DisposeAsync().ConfigureAwait(false);
        using (guard.EnterScope())
        {
            toolRuns.Remove(run);
        }
    }

    /// <summary>
    /// Persists a settled run through the caller's completion callback when one is given, otherwise
    /// through the store. A diagnostic already on the result is thrown so that it takes the failure
    /// path. On any failure, the run id is recorded as unconfirmed, the error is appended to
    /// ErrorMessage, and the result is returned with the exception message instead of rethrowing.
    /// </summary>
    private async Task<SessionRunResult> CompleteRunAsync(Guid runId, SessionRunResult result,
        Func<SessionRunResult, ValueTask<StoredExecutionContext>>? completed)
    {
        try
        {
            if (result.CompletionDiagnostic is { } diagnostic)
            {
                throw new InvalidOperationException(diagnostic);
            }

            StoredExecutionContext? committed;
            if (completed is not null)
            {
                committed = await completed(result).ConfigureAwait(false);
            }
            else
            {
                committed = result.SettledContext is { } commit
                    ? await store.CommitContextAsync(commit, CancellationToken.None).ConfigureAwait(false)
                    : null;
            }

            // Usage is settled on its own only when neither a callback nor a context commit
            // carried it.
            if (completed is null && result.SettledContext is null && result.Usage is { } usageSettlement)
            {
                await store.SettleUsageAsync(Owner, usageSettlement, CancellationToken.None).ConfigureAwait(false);
            }

            if (result.SettledContext is { } proposed)
            {
                // A proposed context that neither the callback nor the store returned counts as a
                // failed completion.
                if (committed is null)
                {
                    throw new InvalidOperationException("Completion did not persist the supplied context.");
                }

                ObserveContextCommit(proposed, committed);
            }

            return result;
        }
        catch (Exception ex)
        {
            using (guard.EnterScope())
            {
                unconfirmedRunCompletions.Add(runId);
            }

            var failure = "Context completion failed: " + ex.Message;
            var existing = ErrorMessage;
            // Earlier errors are kept, e.g. an existing "A" becomes "A" followed by a newline and
            // "Context completion failed: X".
            ErrorMessage = existing is { Length: > 0 } ? existing + "\n" + failure : failure;
            Log.Error(ex, "Session {SessionId} completion failed without retrying execution", Id);
            return result with { CompletionDiagnostic = ex.Message };
        }
    }

    /// <summary>
    /// Accepts a committed context only if the executing context still has the proposed id and
    /// expected version, and the store returned the same id at exactly one version higher, e.g. an
    /// expected version of 7 requires a committed version of 8. A mismatch throws a concurrency
    /// exception, which CompleteRunAsync turns into a completion diagnostic.
    /// </summary>
    private void ObserveContextCommit(ContextCommit proposed, StoredExecutionContext committed)
    {
        using (guard.EnterScope())
        {
            if (executionContext?.Id != proposed.ExecutionContextId
                || executionContext.StoreVersion != proposed.ExpectedStoreVersion
                || committed.Id != proposed.ExecutionContextId
                || committed.StoreVersion != checked(proposed.ExpectedStoreVersion + 1L))
            {
                throw new SessionStoreConcurrencyException("The completed checkpoint no longer belongs to the executing context version.");
            }

            executionContext = committed;
            InvalidateContextReadingUnderLock();
        }
    }

    /// <summary>
    /// The candidate is tracked in retiringAgents while it is prepared, so admission refuses
    /// prompts meanwhile. If preparation fails, the failure callback runs first, and the candidate
    /// is released only if it is still tracked. A release failure throws an AggregateException that
    /// holds both the preparation and cleanup exceptions; otherwise the original exception is
    /// rethrown.
    /// </summary>
    private async Task<T> PrepareCandidateAsync<T>(ILlmAgentSession candidate, string cleanupFailure,
        Func<Task<T>> prepare, Action<Exception>? failed = null)
    {
        using (guard.EnterScope())
        {
            retiringAgents.Add(candidate);
        }

        try
        {
            return await prepare().ConfigureAwait(false);
        }
        catch (Exception preparation)
        {
            failed?.Invoke(preparation);
            bool retiring;
            using (guard.EnterScope())
            {
                retiring = retiringAgents.Contains(candidate);
            }

            if (retiring)
            {
                try
                {
                    await ReleaseAgentAsync(candidate).ConfigureAwait(false);
                }
                catch (Exception cleanup)
                {
                    throw new AggregateException(cleanupFailure, preparation, cleanup);
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Applies only to an unmanaged runtime with the provider-configured policy, and only when the
    /// stored configuration has a thread id, provider ownership, and the same connection and
    /// provider. In that case the recorded working directory replaces the one in the options; a
    /// configuration without a recorded provider-configured runtime cannot resume and throws.
    /// </summary>
    private AgentRunOptions WithStoredRuntimeBinding(AgentRunOptions options)
    {
        if (options.ManagedRuntime
            || options.RuntimePolicy != Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind.ProviderConfigured)
        {
            return options;
        }

        var configuration = executionContext?.Configuration;
        if (configuration is null || configuration.LlmThreadId is null
            || configuration.Ownership != Taldenix.Agent.Sdk.Inference.LlmAgentOwnership.Provider
            || configuration.Model.Route.ConnectionId != options.ConnectionId
            || configuration.Model.Route.ProviderId != options.ProviderId)
        {
            return options;
        }

        var runtime = configuration.Runtime;
        if (runtime is null || runtime.Policy != Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind.ProviderConfigured)
        {
            throw new NotSupportedException(
                "This conversation has no recorded provider-configured policy and working directory, so it cannot resume under one. Start a new session.");
        }

        return options with { Context = options.Context with { WorkingDirectory = runtime.WorkingDirectory } };
    }
}
