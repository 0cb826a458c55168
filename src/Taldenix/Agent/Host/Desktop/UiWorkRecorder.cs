using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Threading;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Records the work item Avalonia's dispatcher is running right now, without changing what
/// that item does. Avalonia exposes no dispatcher internals, so the dispatcher's per-priority
/// synchronisation contexts are swapped for ones that delegate after recording. Installed
/// once at startup and kept for the life of the process.
/// </summary>
internal sealed class UiWorkRecorder
{
    /// <summary>
    /// Written only on the dispatcher thread and read from the watchdog thread, hence the volatile
    /// accesses.
    /// </summary>
    private RunningWorkItem? running;

    /// <summary>
    /// The work item the dispatcher is inside, or <c>null</c> when it is between items.
    /// Sampled from a thread other than the one the dispatcher runs on.
    /// </summary>
    internal RunningWorkItem? Current => Volatile.Read(ref running);

    /// <summary>
    /// Swaps the dispatcher's per-priority synchronisation contexts for recording ones and
    /// returns the recorder. Installing after startup would leave earlier continuations on
    /// contexts that still record nothing, and the lists on them are exposed without
    /// synchronisation, so this must run on the dispatcher's own thread.
    /// </summary>
    internal static UiWorkRecorder Install(Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        dispatcher.VerifyAccess();

        // Private field lookup by name; a missing or differently shaped field throws rather than
        // silently recording nothing.
        var field = typeof(Dispatcher).GetField("_priorityContexts", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new InvalidOperationException("This Avalonia version keeps no per-priority synchronization contexts.");
        if (field.GetValue(dispatcher) is not AvaloniaSynchronizationContext[] contexts)
        {
            throw new InvalidOperationException("This Avalonia version keeps its synchronization contexts in an unknown form.");
        }

        var recorder = new UiWorkRecorder();
        for (var index = 0; index < contexts.Length; index++)
        {
            // Array slot i holds priority Inactive plus i, so each replacement keeps the priority
            // of the context it displaces.
            contexts[index] = new Recording(recorder, dispatcher, DispatcherPriority.FromValue(DispatcherPriority.Inactive.Value + index));
        }

        // The thread's current context is one of the originals, so it is swapped too; otherwise
        // awaits on this thread would resume through an unrecorded context.
        if (SynchronizationContext.Current is AvaloniaSynchronizationContext)
        {
            // Same offset rule as the loop: Normal's slot is Normal minus Inactive.
            SynchronizationContext.SetSynchronizationContext(contexts[DispatcherPriority.Normal.Value - DispatcherPriority.Inactive.Value]);
        }

        return recorder;
    }

    private void Run(SendOrPostCallback callback, object? state)
    {
        // Saved and restored rather than cleared, because Send can run an item inside another item
        // and the outer one must be reported again afterwards.
        var previous = Volatile.Read(ref running);
        // The timestamp lets a sampler compute how long this item has been running.
        Volatile.Write(ref running, new RunningWorkItem(ResolveWorkMethod(callback, state), Stopwatch.GetTimestamp()));
        try
        {
            callback(state);
        }
        finally
        {
            Volatile.Write(ref running, previous);
        }
    }

    private static readonly ConditionalWeakTable<Type, StateMachineMethod> StateMachineMethods = new();

    /// <summary>
    /// Names the work the dispatcher actually calls. Work started with <c>Task.Yield</c> or
    /// <c>Task.Delay</c> arrives through <c>TaskContinuation.Run</c>, whose generic runner
    /// carries the async state machine in its type argument, so the state machine's
    /// <c>MoveNext</c> is reported instead of the runner.
    /// Reflection stops at the first item of a kind: after that the answer is cached.
    /// </summary>
    private static MethodInfo ResolveWorkMethod(SendOrPostCallback callback, object? state)
    {
        // When the state is itself a delegate, the callback is only a runner, so the delegate's
        // method and target describe the real work.
        var (method, type) = state switch
        {
            Delegate d => (d.Method, d.Target?.GetType()),
            _ => (callback.Method, state?.GetType()),
        };

        // Non-generic types cannot carry a state machine type argument, so they skip the cache
        // entirely.
        if (type is not { IsConstructedGenericType: true })
        {
            return method;
        }

        // Keyed weakly by type so cached entries do not keep collectible types alive.
        return StateMachineMethods.GetValue(type, static type =>
        {
            foreach (var argument in type.GetGenericArguments())
            {
                if (typeof(IAsyncStateMachine).IsAssignableFrom(argument))
                {
                    return new StateMachineMethod(argument.GetMethod(nameof(IAsyncStateMachine.MoveNext),
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
                }
            }

            // Cached negative answer; the original method is reported for such types.
            return new StateMachineMethod(null);
        }).Method ?? method;
    }

    /// <summary>
    /// A type may hold no state machine, and that must be cached too or every item of it goes
    /// back through <see cref="Type.GetGenericArguments"/>.
    /// </summary>
    private sealed record StateMachineMethod(MethodInfo? Method);

    /// <summary>
    /// A synchronisation context that records the item around each delegation without changing
    /// what it does or where it runs.
    /// </summary>
    private sealed class Recording : AvaloniaSynchronizationContext
    {
        private readonly UiWorkRecorder recorder;

        public Recording(UiWorkRecorder recorder, Dispatcher dispatcher, DispatcherPriority priority)
            : base(dispatcher, priority) => this.recorder = recorder;

        /// <summary>
        /// The recording wrapper runs on the dispatcher, so the record covers exactly the time the
        /// item executes.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) =>
            base.Post(posted => recorder.Run(d, posted), state);

        public override void Send(SendOrPostCallback d, object? state) =>
            base.Send(sent => recorder.Run(d, sent), state);

        /// <summary>
        /// Returns itself so captured copies still record; a base copy would lose the wrapper.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }
}
