/*
 * Nested helper types for the session manager that pause, drain and resume its work. The terminal
 * attachment counts its runs under a gate so a pending drain can be completed when the last one
 * leaves. The command and scheduling suspensions wrap a fence and a completion task and resume the
 * manager's deferred work when disposed. WorkSuspension combines both with a policy handoff and
 * per-runtime operation suspensions, and can wait for all of them to drain. Several types read the
 * manager's private state (roster gate, executions, policies, lifetime), so they share its locks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Plugin;
using Taldenix.Common.Git;
using Taldenix.Common.Workspaces;
using Taldenix.Inference.Common;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    private sealed partial class TerminalAttachment : Stream, IBackgroundTerminalAttachment, IAsyncDisposable
    {
        /// <summary>
        /// Runs a callback against this attachment's process terminal. It counts the run in
        /// `entered` for its whole duration and cancels it when either the caller's token or the
        /// attachment's lifetime is cancelled.
        /// </summary>
        private async Task RunAsync(
            Func<IPseudoTerminal, CancellationToken, Task> run,
            CancellationToken cancellationToken)
        {
            // Registers the run as a command with the manager; the outer finally disposes it even
            // when entry, validation or the callback throws.
            var command = manager!.BeginCommand(false, true);
            try
            {
                CancellationTokenSource cancel;
                // Cancellation, disposal and the increment are checked under one gate. A disposal
                // that begins after this block therefore sees `entered` above zero.
                using (gate.EnterScope())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ObjectDisposedException.ThrowIf(disposal is not null, this);
                    // The linked source is owned here and disposed in the inner finally, after the
                    // callback completes or fails.
                    cancel = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        lifetime.Token);
                    entered++;
                }

                try
                {
                    // The background key is validated again on every run, after entry and before
                    // the terminal is fetched.
                    manager!.ValidateBackgroundKey(key);
                    var terminal = await manager!.processProvider.Processes
                        .GetTerminalAsync(key.ProcessId, cancel.Token)
                        .ConfigureAwait(false);
                    await run(terminal, cancel.Token).ConfigureAwait(false);
                }
                finally
                {
                    cancel.Dispose();
                    // The decrement takes the same gate as the increment. With two overlapping
                    // runs, `entered` goes 0, 1, 2, 1, 0, and `drain`, if set, completes only when
                    // the second run exits.
                    using (gate.EnterScope())
                    {
                        entered--;
                        if (entered == 0) drain?.TrySetResult();
                    }
                }
            }
            finally
            {
                command?.Dispose();
            }
        }
    }

    private sealed record ClearWindow(
        Guid ClearId,
        ClearWindowState State,
        RuntimeRetirement Retiring);

/// <summary>
/// Holds a command fence for the owner; disposing it releases the fence.
/// </summary>
internal sealed class CommandSuspension : IDisposable
{
    private SessionManager ccq;

    public CommandSuspension(
        SessionManager owner,
        SessionsLifetime.CommandFence fence)
    {
        ccq = owner;
        Fence = fence;
    }

    internal SessionsLifetime.CommandFence Fence { get; }
    internal Task WaitForDrainAsync(CancellationToken cancellationToken = default)
        => Fence.WaitForDrainAsync(cancellationToken);

    public void Dispose()
    {
        // Deferred commands resume only when Release returns true.
        if (Fence.Release()) ccq.ResumeDeferredCommands();
    }
}

/// <summary>
/// Tracks one runtime being retired together with its change subscription. The flags and Drain
/// record which teardown steps have happened.
/// </summary>
private sealed class RuntimeRetirement
{
    public RuntimeRetirement(NativeSession runtime, IAsyncDisposable changes)
    {
        Runtime = runtime;
        Changes = changes;
    }

    internal NativeSession Runtime { get; }
    internal IAsyncDisposable Changes { get; }
    internal bool ChangesDisposed { get; set; }
    internal bool Detached { get; set; }
    internal bool Disposed { get; set; }
    internal Task? Drain { get; set; }
}

/// <summary>
/// Carries the retirement record with the inner failure, so a catcher can see which runtime was
/// left partly closed.
/// </summary>
private sealed class RuntimeRetirementPendingException(
    RuntimeRetirement retirement,
    Exception inner) : Exception(
        "The session's runtime was not fully closed.",
        inner)
{
    internal RuntimeRetirement Retirement { get; } = retirement;
}

private sealed class ScopePolicyEffects(SessionManager manager) : IScopePolicyEffects
{
    /// <summary>
    /// Controls are snapshotted under the roster gate, and the resume and wake calls run after the
    /// lock is released.
    /// </summary>
    public async Task ResumeScopesAsync(IReadOnlySet<HostScopeTarget> scopes)
    {
        KeyValuePair<Guid, PromptControl>[] controls;
        using (manager.roster.Gate.EnterScope())
        {
            controls = manager.executions.Controls()
                .Where(pair => scopes.Contains(manager.SessionScope(pair.Key)))
                .ToArray();
        }

        // Model preparation is started for each matching control without being awaited here. The
        // prompt pumps are then woken concurrently and awaited together.
        foreach (var control in controls)
            manager.ResumePendingModelPreparationAsync(control.Key, control.Value);
        await Task.WhenAll(controls.Select(pair => manager.WakePromptPumpAsync(
                pair.Key,
                pair.Value)))
            .ConfigureAwait(false);
    }

    public async Task PublishAsync()
    {
        // Preparation returns a delegate, and the notifications go out only when it is invoked.
        var publish = await manager.PrepareManagedNotificationsAsync()
            .ConfigureAwait(false);
        publish();
    }
}

/// <summary>
/// Admits one pending process start under a scope's policy while holding a command activity open
/// for the manager's lifetime.
/// </summary>
internal sealed class ProcessStartAdmission(
    SessionManager manager,
    SessionScopePolicies.PendingStart start,
    string sharedTemporaryStorePath,
    SessionsLifetime.CommandActivity command) : IProcessStartAdmission, IDisposable
{
    public HostScopeTarget Scope => start.Scope;
    public ExecutionPolicy Policy => start.Policy;

    public async Task<ExecutionPolicy> ReadCurrentPolicyAsync(
        CancellationToken cancellationToken)
    {
        // Throws once the start is no longer pending in the manager's policies, for example after
        // Dispose has settled it.
        ObjectDisposedException.ThrowIf(!manager.policies.IsPending(start), this);
        // The policy read runs within the held command activity.
        return await manager.lifetime.WithinAsync(
                command,
                () => manager.ProcessPolicyAsync(
                    start.Scope,
                    cancellationToken,
                    start.StorePluginId,
                    sharedTemporaryStorePath))
            .ConfigureAwait(false);
    }

    public void Dispose()
    {
        // When Settle returns false, Dispose returns without scheduling anything or disposing the
        // command. Otherwise reconciliation and notifications are scheduled, and the command is
        // disposed even if they throw.
        if (!manager.policies.Settle(start))
            return;
        try
        {
            manager.ScheduleProcessPolicyReconciliation();
            manager.SendManagedNotificationsInBackground();
        }
        finally { command.Dispose(); }
    }
}

/// <summary>
/// Run is null when there is nothing to start; KeepWaiting is reported separately.
/// </summary>
private sealed record AskedContinuation(
    (string Id, PromptInput Input, IReadOnlyList<PreparedAttachmentPreview> Snapshot)?
        Run,
    bool KeepWaiting);


    /// <summary>
    /// Suspends the manager's scheduling until disposed. Completion starts as a completed task and
    /// may be replaced by the manager.
    /// </summary>
    internal sealed class SchedulingSuspension : IAsyncDisposable
    {
        private SessionManager cdd;
        private readonly object gate = new();
        private Task? disposal;

        public SchedulingSuspension(SessionManager owner)
        {
            cdd = owner;
            Completion = Task.CompletedTask;
        }

        internal Task Completion { private get; set; }
        internal Task WaitForDrainAsync(CancellationToken cancellationToken = default)
        {
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposal is not null, this);
                cancellationToken.ThrowIfCancellationRequested();
                // WaitAsync lets the caller stop waiting on its own token without affecting
                // Completion itself.
                return Completion.WaitAsync(cancellationToken);
            }
        }

        public ValueTask DisposeAsync()
        {
            lock (gate)
            {
                // `??=` starts ResumeAsync once, and later calls return the same task.
                return new ValueTask(disposal ??= ResumeAsync());
            }
        }

        private async Task ResumeAsync()
        {
            try
            {
                await cdd.ResumeSchedulingAsync(this).ConfigureAwait(false);
            }
            finally
            {
                // The continuation observes a faulted Completion's exception, so the fault is not
                // left unobserved after resumption.
                _ = Completion.ContinueWith(
                    static drain => drain.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted
                        | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
    }

    private sealed class OpenWorkStop
    {
        public OpenWorkStop(
            Guid id,
            WorkStopOperation operation,
            string label,
            bool offersProceedNow)
        {
            Id = id;
            Operation = operation;
            Label = label;
            OffersProceedNow = offersProceedNow;
            Sessions = [];
            // RunContinuationsAsynchronously keeps waiters from running inline on the thread that
            // completes Stopped.
            Stopped = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal Guid Id { get; }
        internal WorkStopOperation Operation { get; }
        internal string Label { get; }
        internal bool OffersProceedNow { get; }
        internal WorkStopState State { get; set; }
        internal ConversationOwner[] Sessions { get; set; }
        internal ConversationOwner? Requester { get; set; }
        internal TaskCompletionSource Stopped { get; }
    }

    internal sealed partial class WorkSuspension : IAsyncDisposable
    {
        private SessionManager cde;
        private CommandSuspension cdf;
        private SchedulingSuspension cdg;
        private readonly object gate = new();
        private readonly List<NativeSession.OperationSuspension> runtimes = [];
        /// <summary>
        /// Continuations are forced asynchronous so whoever signals the release does not run
        /// waiters inline.
        /// </summary>
        private readonly TaskCompletionSource commandsReleased = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        private Task schedulingHold = Task.CompletedTask;
        private Task? disposal;
        private SessionScopePolicies.PolicyHandoff? policies;
        private Task? retirement;

        public WorkSuspension(
            SessionManager owner,
            CommandSuspension commands,
            SchedulingSuspension scheduling)
        {
            cde = owner;
            cdf = commands;
            cdg = scheduling;
        }

        internal Task CommandsReleased => commandsReleased.Task;

        /// <summary>
        /// A hold can be set only before disposal starts; a later call throws instead of being
        /// ignored.
        /// </summary>
        internal void HoldSchedulingUntil(Task hold)
        {
            ArgumentNullException.ThrowIfNull(hold);
            lock (gate)
            {
                if (disposal is not null)
                    throw new InvalidOperationException(
                        "Scheduling is held before the suspension is released.");
                schedulingHold = hold;
            }
        }

        /// <summary>
        /// Drains commands, then scheduling, then commands again, so commands that began while
        /// scheduling drained are also waited out. After that it hands off policies and suspends
        /// every open runtime.
        /// </summary>
        internal async Task PrepareAsync(CancellationToken cancellationToken)
        {
            await cdf.WaitForDrainAsync(cancellationToken).ConfigureAwait(false);
            await cdg.WaitForDrainAsync(cancellationToken).ConfigureAwait(false);
            await cdf.WaitForDrainAsync(cancellationToken).ConfigureAwait(false);
            // The policy handoff begins only after commands and scheduling have drained; later
            // drains include it.
            policies = cde.policies.BeginHandoff();
            await policies.WaitForDrainAsync(cancellationToken).ConfigureAwait(false);
            NativeSession[] owned;
            using (cde.roster.Gate.EnterScope())
            {
                // Shutdown is checked under the roster gate, so the list of open runtimes is taken
                // only while the manager is still running.
                ObjectDisposedException.ThrowIf(
                    cde.lifetime.ShuttingDown,
                    cde);
                owned = cde.executions.Open().Cast<NativeSession>().ToArray();
            }
            // Each runtime's operations are suspended outside the roster lock. A final full drain
            // then waits for all suspensions to settle.
            foreach (var runtime in owned)
                runtimes.Add(runtime.SuspendOperations());
            await WaitForDrainAsync(cancellationToken).ConfigureAwait(false);
        }

        internal async Task WaitForDrainAsync(CancellationToken cancellationToken = default)
        {
            // Disposal is checked before and after the awaits, so a suspension released mid-drain
            // throws instead of reporting success.
            lock (gate) ObjectDisposedException.ThrowIf(disposal is not null, this);
            await cdf.WaitForDrainAsync(cancellationToken).ConfigureAwait(false);
            await cdg.WaitForDrainAsync(cancellationToken).ConfigureAwait(false);
            // Policies is null until PrepareAsync starts the handoff, and the step is skipped
            // until then.
            if (policies is not null)
                await policies.WaitForDrainAsync(cancellationToken).ConfigureAwait(false);
            foreach (var suspension in runtimes)
                await suspension.WaitForDrainAsync(cancellationToken)
                    .ConfigureAwait(false);
            await cdf.WaitForDrainAsync(cancellationToken).ConfigureAwait(false);
            lock (gate) ObjectDisposedException.ThrowIf(disposal is not null, this);
        }

        internal async Task ValidateRunCompletionAsync(
            CancellationToken cancellationToken = default)
        {
            await WaitForDrainAsync(cancellationToken).ConfigureAwait(false);
            // After a full drain, each suspended runtime must confirm its run completed; a runtime
            // that cannot confirm makes the call fail.
            foreach (var suspension in runtimes)
                suspension.RequireConfirmedRunCompletion();
            lock (gate) ObjectDisposedException.ThrowIf(disposal is not null, this);
        }

        internal Task RetireForReplacementAsync(
            CancellationToken cancellationToken = default)
        {
            TaskCompletionSource source;
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposal is not null, this);
                // An unfinished or successful retirement is shared with later callers, while a
                // faulted or cancelled one is replaced by a fresh attempt.
                if (retirement is { IsFaulted: false, IsCanceled: false } existing)
                    return existing;
                source = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                retirement = source.Task;
            }
            // The core work starts outside the lock and reports through `source`, so callers await
            // the same task whichever call started it.
            _ = RetireCoreAsync(source, cancellationToken);
            return source.Task;
        }
    }
}
