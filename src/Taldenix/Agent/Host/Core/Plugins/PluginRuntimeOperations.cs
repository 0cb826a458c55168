/*
 * Runs host operations on the thread pool under a shared cancellation signal, lets only one plugin
 * load proceed at a time, and shuts down once. RunAsync records each operation's task in pending
 * while holding gate, and DisposeAsync sets closed under the same lock, so an operation is either
 * admitted and awaited by shutdown or rejected with ObjectDisposedException. Shutdown cancels
 * Stopping, retires captured plugin generations in ascending ShutdownStage groups, settles
 * admitted operations, retires generations captured late, then disposes the queue and token
 * source. The ambient Invocation lets ThrowIfShutdownReentrant refuse a disposal started from
 * inside work that shutdown itself would wait for.
 */
using System.Collections.Immutable;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Owns the integration seam around admitted host work and external entry into
/// every capture of a serialized plugin family.
/// </summary>
public sealed class PluginRuntimeOperations : IAsyncDisposable
{
    /// <summary>
    /// Ambient marker of the host operation on the current async flow, set inside Execute and read
    /// by ThrowIfShutdownReentrant; being static it can hold another instance's Invocation, hence
    /// the owner check there.
    /// </summary>
    private static readonly AsyncLocal<Invocation?> Current = new();
    private readonly object gate = new();
    private readonly HashSet<Task> pending = [];
    private readonly PluginGenerationRegistry generations;
    private readonly CancellationTokenSource stopping = new();
    private readonly SemaphoreSlim loadQueue = new(1, 1);
    /// <summary>
    /// Shared by every DisposeAsync call, so repeated disposal returns the same task; continuations
    /// run asynchronously, so awaiting callers never resume inside Close.
    /// </summary>
    private readonly TaskCompletionSource shutdown = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private bool closed;

    public PluginRuntimeOperations(PluginGenerationRegistry generations)
    {
        this.generations = generations;
        // Cached because reading Token from a disposed CancellationTokenSource throws, and Close
        // disposes stopping while callers may still read Stopping.
        Stopping = stopping.Token;
    }

    internal CancellationToken Stopping { get; }

    internal Task<T> RunAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        cancellationToken.ThrowIfCancellationRequested();
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            // Registered before the work starts, so a DisposeAsync that takes the lock afterwards
            // includes this operation in its snapshot.
            pending.Add(completion.Task);
        }

        // SuppressFlow throws when flow is already suppressed, hence the check; either way Execute
        // starts without the caller's ambient values, including any Invocation in Current.
        if (ExecutionContext.IsFlowSuppressed())
        {
            _ = Task.Run(Execute, CancellationToken.None);
        }
        else
        {
            using var suppressedCallerFlow = ExecutionContext.SuppressFlow();
            _ = Task.Run(Execute, CancellationToken.None);
        }

        return completion.Task;

        async Task Execute()
        {
            var invocation = new Invocation(this);
            T? value = default;
            Exception? failure = null;
            CancellationToken gateCancellation = default;
            try
            {
                Current.Value = invocation;
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken,
                    Stopping);
                try
                {
                    value = await action(linked.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (linked.IsCancellationRequested)
                {
                    // Only cancellation actually requested by the caller token or Stopping becomes
                    // a canceled result; an OperationCanceledException from any other token falls
                    // through and faults the task instead.
                    gateCancellation = linked.Token;
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally
                {
                    Current.Value = null;
                }
            }
            finally
            {
                // Clears Active on the same object that child tasks captured through Current while
                // the action ran, so they stop counting as this runtime's work.
                invocation.Dispose();
            }

            lock (gate)
            {
                if (gateCancellation.IsCancellationRequested)
                    completion.TrySetCanceled(gateCancellation);
                else if (failure is not null)
                    completion.TrySetException(failure);
                else
                    completion.TrySetResult(value!);
                // Completion precedes removal and both happen under gate, so any task absent from
                // a DisposeAsync snapshot has already settled.
                pending.Remove(completion.Task);
            }
        }
    }

    internal async ValueTask<IDisposable> EnterLoadAsync(
        bool refuseBusy,
        CancellationToken cancellationToken)
    {
        if (refuseBusy)
        {
            // A zero timeout only tries the permit: if another load holds it, the caller fails at
            // once instead of queueing behind it.
            if (!await loadQueue.WaitAsync(0, cancellationToken).ConfigureAwait(false))
                throw new InvalidOperationException(
                    "The target plugin family is busy in this callback.");
        }
        else
        {
            await loadQueue.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        // The caller owns the permit until it disposes the lease.
        return new LoadLease(loadQueue);
    }

    internal ImmutableArray<AbandonedPluginGeneration> Abandoned
        => generations.Abandoned;

    public ValueTask DisposeAsync()
    {
        // Checked before the lock so a reentrant caller gets an exception instead of a shutdown
        // task that would wait on the caller itself.
        ThrowIfShutdownReentrant();
        Task[] admitted;
        lock (gate)
        {
            if (closed) return new ValueTask(shutdown.Task);
            closed = true;
            admitted = [.. pending];
        }
        _ = Close();
        return new ValueTask(shutdown.Task);

        async Task Close()
        {
            try
            {
                // Not awaited here, so Stopping fires while retirements run; the returned task is
                // awaited later with the admitted operations.
                var cancellation = stopping.CancelAsync();
                // Families retire stage by stage in ascending order: stage 0 first, tools-role
                // families (stage 5) last; each stage waits for all of its retirements before the
                // next begins.
                foreach (var group in generations.Capture()
                    .GroupBy(ShutdownStage)
                    .OrderBy(static group => group.Key))
                {
                    // Each retirement call returns a task for its completion: the first await
                    // waits for all in the stage to begin, the second for all to finish.
                    var retirements = await Task.WhenAll(
                        group.Select(generations.BeginShutdownRetirementAsync))
                        .ConfigureAwait(false);
                    await Task.WhenAll(retirements).ConfigureAwait(false);
                }
                // SettleAsync swallows cancellations and logs other failures, so one failed
                // operation cannot fault shutdown.
                await Task.WhenAll(admitted.Select(SettleAsync).Append(cancellation))
                    .ConfigureAwait(false);

                // A family capture can outrace Close; do not strand it.
                var stragglers = await Task.WhenAll(
                    generations.Capture().Select(generations.BeginShutdownRetirementAsync))
                    .ConfigureAwait(false);
                await Task.WhenAll(stragglers).ConfigureAwait(false);
                loadQueue.Dispose();
                stopping.Dispose();
                shutdown.TrySetResult();
            }
            catch (Exception ex)
            {
                // Any retirement failure leaves shutdown faulted and skips the remaining steps,
                // including both disposals.
                shutdown.TrySetException(ex);
            }
        }
    }

    private sealed class LoadLease(SemaphoreSlim queue) : IDisposable
    {
        private SemaphoreSlim? current = queue;

        public void Dispose()
        {
            // Exchange makes a second Dispose release nothing, so one lease frees exactly one
            // permit.
            Interlocked.Exchange(ref current, null)?.Release();
        }
    }

    private sealed class Invocation(PluginRuntimeOperations owner) : IDisposable
    {
        private int active = 1;

        internal PluginRuntimeOperations Owner { get; } = owner;

        /// <summary>
        /// Read with Volatile because Dispose runs on the operation's flow while checks may run on
        /// any thread.
        /// </summary>
        internal bool Active => Volatile.Read(ref active) != 0;

        public void Dispose() => Interlocked.Exchange(ref active, 0);
    }

    internal static int ShutdownStage(PluginHostedGeneration generation) =>
        ShutdownStage(generation.Manifest.Roles);

    /// <summary>
    /// Stage picks the first matching role in priority order, e.g. roles {core.sessions,
    /// core.inference} give 4; no role at all gives 0; roles without any core role give 1. The
    /// session store retires after core.sessions, which reads and holds it until it retires.
    /// </summary>
    internal static int ShutdownStage(
        ImmutableArray<PluginRoleDeclaration> roles)
    {
        // Example: roles {core.tools, core.sessions} stop at the tools check and give 5;
        // {core.session-store} gives 3; {core.sessions} alone passes every earlier check and
        // reaches 2.
        if (roles.IsDefaultOrEmpty) return 0;
        if (roles.Any(static role => role.Id == "core.tools")) return 5;
        if (roles.Any(static role => role.Id == "core.inference")) return 4;
        if (roles.Any(static role => role.Id == "core.session-store")) return 3;
        if (!roles.Any(static role => role.Id == "core.sessions")) return 1;
        return 2;
    }

    internal void ThrowIfShutdownReentrant()
    {
        // A plugin callback running in a captured generation would be awaited by its retirement,
        // so disposing from inside it could never finish.
        if (generations.Capture().Any(static generation =>
            generation.Lifetime.IsCurrentInvocationActive))
        {
            throw new InvalidOperationException(
                "A plugin callback cannot wait for its own runtime to shut down.");
        }

        // Likewise for this instance's own host operation: Close waits for every admitted task,
        // including the one making this call.
        if (Current.Value is { Active: true } current
            && ReferenceEquals(current.Owner, this))
        {
            throw new InvalidOperationException(
                "A plugin host operation cannot wait for its own runtime to shut down.");
        }
    }

    private static async Task SettleAsync(Task operation)
    {
        try
        {
            await operation.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Error("Plugin host operation failed: {ErrorDetails}", ExceptionLogText.Shape(ex));
        }
    }
}
