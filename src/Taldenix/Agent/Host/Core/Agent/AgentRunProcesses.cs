/*
 * Owns the sandboxed processes started for one agent run and shuts them down together. StartAsync
 * counts itself in `starting` under `gate` and starts a process through the provider using a
 * snapshot of the current policy. It then registers the process in `owned` and, when a foreground
 * tracker exists, reports its OS process ID before handing it out. DisposeAsync records when
 * shutdown began. DisposeCoreAsync then gives each owned process whatever grace time is left,
 * cancels `closing`, releases the processes and waits for in-flight starts to settle. The shared
 * sets, counter and policy are read and changed under `gate`.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

internal sealed class AgentRunProcesses : Taldenix.Agent.Sdk.IProcessAccess, IAsyncDisposable
{
    private readonly ICommandSandboxProvider provider;
    private readonly ResourceOwner owner;
    private readonly HostScopeTarget scope;
    /// <summary>
    /// Not readonly: AddAttachedReads replaces the policy under `gate`, and each StartAsync copies
    /// the current value under `gate`.
    /// </summary>
    private ExecutionPolicy policy;
    private readonly ImmutableArray<DenyRule> rules;
    private readonly TimeSpan grace;
    private readonly AgentRunForeground foreground;
    private readonly object gate = new();
    private readonly HashSet<IManagedProcessSession> owned = [];
    /// <summary>
    /// Holds the PID passed to foreground.Opened for each process, so ReleaseAsync can report
    /// Closed for that same PID once.
    /// </summary>
    private readonly Dictionary<IManagedProcessSession, int> reported = [];
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Created by the first DisposeAsync and completed when `starting` reaches zero, so disposal
    /// waits for starts that had already passed the gate.
    /// </summary>
    private TaskCompletionSource? startsSettled;
    private Task? disposal;
    private int starting;
    /// <summary>
    /// Set only by the first DisposeAsync; a retried disposal keeps measuring the grace period from
    /// that first timestamp.
    /// </summary>
    private long? shutdownStarted;

    internal AgentRunProcesses(
        ICommandSandboxProvider provider,
        ConversationOwner owner,
        HostScopeTarget scope,
        Guid runId,
        ExecutionPolicy policy,
        IReadOnlyList<DenyRule> rules,
        TimeSpan grace,
        AgentRunForeground? foreground = null)
    {
        this.provider = provider;
        // The tracker may be null; ReportStartedAsync and ReleaseAsync check for that before using
        // it.
        this.foreground = foreground!;
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(policy.WritableRoots);
        ArgumentNullException.ThrowIfNull(rules);
        if (owner.Id == Guid.Empty || runId == Guid.Empty)
            throw new ArgumentException("Run processes require an actual conversation and run identity.");
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(grace, TimeSpan.Zero);
        if (!Enum.IsDefined(policy.Mode) || !Enum.IsDefined(policy.SandboxLevel))
            throw new ArgumentException("The run requires a resolved execution policy.", nameof(policy));
        this.owner = new ResourceOwner(null, null, owner, runId);
        this.scope = scope;
        // Converts WritableRoots to an immutable array so the stored policy does not keep the
        // caller's list.
        this.policy = policy with { WritableRoots = policy.WritableRoots.ToImmutableArray() };
        // The spread already copies the rules, so wrapping that array directly avoids a second
        // copy.
        this.rules = ImmutableCollectionsMarshal.AsImmutableArray([.. rules]);
        this.grace = grace;
    }

    public ProcessCapabilities Capabilities => provider.ProcessCapabilities;

    internal void AddAttachedReads(IReadOnlyList<string> attachedReads)
    {
        lock (gate)
            policy = Session.ExecutionPolicyDerivation.WithAttachedReads(policy, attachedReads);
    }

    public Task<ProcessRunResult> RunAsync(
        ProcessRunRequest request, CancellationToken cancellationToken = default) =>
        ProcessRuns.RunAsync(this, request, cancellationToken);

    public async Task<IProcessSession> StartAsync(
        ProcessStartRequest request, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // Rejected before `starting` is incremented, so no new start can begin once shutdown
            // has been requested.
            if (shutdownStarted is not null || disposal is not null)
                throw new ObjectDisposedException(nameof(AgentRunProcesses));
            starting++;
        }
        try
        {
            closing.Token.ThrowIfCancellationRequested();
            var creation = cancellationToken.CanBeCanceled
                ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, closing.Token)
                : CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
            using (creation)
            {
                ExecutionPolicy current;
                lock (gate) current = policy;
                var process = await provider.StartAsync(
                    new SandboxProcessRequest(request.Executable, request.Arguments, request.WorkingDirectory, current,
                        request.Environment, request.IoMode, request.InitialSize, request.Scope ?? scope)
                    { OutputRetention = request.OutputRetention },
                    owner, grace, creation.Token).ConfigureAwait(false);
                // Track before publishing either the handle or its reported ID.
                bool registered;
                // A process finishing after `closing` was cancelled is not registered, because
                // cleanup may already have taken its snapshot; this path releases it instead.
                lock (gate)
                    registered = !closing.IsCancellationRequested && owned.Add(process);
                if (!registered)
                {
                    await ReleaseAsync(process).ConfigureAwait(false);
                    throw new ObjectDisposedException(nameof(AgentRunProcesses));
                }
                // If reporting throws or is cancelled, the process is released and the caller
                // never receives the handle.
                bool accepted = false;
                try
                {
                    await ReportStartedAsync(process, creation.Token).ConfigureAwait(false);
                    accepted = true;
                    return process;
                }
                finally
                {
                    if (!accepted)
                        await ReleaseAsync(process).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // Runs on every exit path, including exceptions, so a pending disposal is not left
            // waiting forever.
            lock (gate)
            {
                starting--;
                if (starting == 0)
                    startsSettled?.TrySetResult();
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        lock (gate)
        {
            // A successful or still-running disposal is shared by every later call; after a fault,
            // a new call runs cleanup again for processes still owned.
            if (disposal is { IsFaulted: false } pending)
                return new ValueTask(pending);
            shutdownStarted ??= Stopwatch.GetTimestamp();
            startsSettled ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            if (starting == 0)
                startsSettled.TrySetResult();
            completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            disposal = completion.Task;
        }
        // Cleanup runs without the caller's execution context. SuppressFlow is skipped when flow
        // is already suppressed, because it throws in that state.
        if (ExecutionContext.IsFlowSuppressed())
            _ = DisposeCoreAsync(completion);
        else
            using (ExecutionContext.SuppressFlow())
                _ = DisposeCoreAsync(completion);
        return new ValueTask(completion.Task);
    }

    private async Task DisposeCoreAsync(TaskCompletionSource completion)
    {
        try
        {
            IManagedProcessSession[] processes;
            lock (gate)
                processes = [.. owned];
            // Every process gets the same remaining budget; for example, a 10 s grace with 3 s
            // already elapsed arms 7 s deadlines.
            await Task.WhenAll(processes.Select(process =>
                process.ArmShutdownDeadlineAsync(Remaining(), CancellationToken.None))).ConfigureAwait(false);

            var cancel = closing.CancelAsync();
            var releases = Task.WhenAll(processes.Select(ReleaseAsync));
            await Task.WhenAll(cancel, releases, startsSettled!.Task).ConfigureAwait(false);
            lock (gate)
            {
                // Any process left in `owned` faults the disposal. `closing` stays undisposed, so
                // a later DisposeAsync can retry.
                if (owned.Count != 0)
                    throw new IOException("Run process cleanup remains incomplete; ownership is retained.");
            }
            closing.Dispose();
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// Removal happens only after DisposeAsync succeeds, so a failed dispose leaves the process
    /// owned and its PID still recorded.
    /// </summary>
    private async Task ReleaseAsync(IManagedProcessSession process)
    {
        await process.DisposeAsync().ConfigureAwait(false);
        int? pid = null;
        lock (gate)
        {
            owned.Remove(process);
            if (reported.Remove(process, out var observedPid))
                pid = observedPid;
        }
        if (pid is { } id)
            foreground?.Closed(id);
    }

    private async Task ReportStartedAsync(
        IManagedProcessSession process, CancellationToken cancellationToken)
    {
        if (foreground is null)
            return;
        int? observed;
        try
        {
            // A process that has already ended or failed is simply not reported.
            observed = (await process.GetSnapshotAsync(cancellationToken).ConfigureAwait(false)).OsProcessId;
        }
        catch (Exception exception) when (
            exception is ObjectDisposedException or InvalidOperationException or IOException)
        {
            return;
        }
        if (observed is not { } pid)
            return;
        bool shouldReport;
        lock (gate)
            shouldReport = owned.Contains(process) && reported.TryAdd(process, pid);
        if (shouldReport)
            foreground.Opened(pid);
    }

    private TimeSpan Remaining()
    {
        var elapsed = Stopwatch.GetElapsedTime(shutdownStarted!.Value);
        var remaining = grace - elapsed;
        // Clamped so a deadline armed after the grace period has passed is zero, never negative.
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}
