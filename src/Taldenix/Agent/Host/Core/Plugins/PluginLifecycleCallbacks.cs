/*
 * Routes plugin self-disable and crash reports from hosted generations to one attached lifecycle
 * policy, and counts deliveries in flight so the policy can be suspended or detached only after
 * they settle. Bind and BindCrash install handlers on a runtime, and those handlers call
 * AcquireOrQueue under the shared gate. A report runs at once when a ready, non-closing
 * registration exists and no suspension is active. Otherwise the report is queued, deduplicated
 * per runtime and kind, and the runtime is sent to the registry for retirement.
 * Registration.Enable and Suspension.Dispose flush the queue onto the thread pool, and every
 * acquire is balanced by one Release that signals drain or detach waiters at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed class PluginLifecycleCallbacks : IAsyncDisposable
{
    private readonly PluginGenerationRegistry registry;
    private readonly object gate;
    /// <summary>
    /// The single attached policy; it stays set while closing until its in-flight count reaches
    /// zero, so Attach still refuses during draining.
    /// </summary>
    private Registration current;
    /// <summary>
    /// Non-null while delivery is suspended; AcquireOrQueue then queues every report even if a
    /// registration is ready.
    /// </summary>
    private Suspension suspension;
    private bool disposed;
    private readonly List<Pending> pending;
    public PluginLifecycleCallbacks(PluginGenerationRegistry generations)
    {
        registry = generations;
        gate = new();
        pending = [];
    }

    /// <summary>
    /// The returned registration is not Ready until its Enable is called, so reports queue until
    /// then.
    /// </summary>
    internal Registration Attach(Func<PluginHostedGeneration, string, ValueTask<Task>> selfDisable,
                                 Func<PluginHostedGeneration, string, bool, Task> crash)
    {
        ArgumentNullException.ThrowIfNull(selfDisable);
        ArgumentNullException.ThrowIfNull(crash);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (current is not null)
            {
                throw new InvalidOperationException(
                    "A lifecycle policy is already attached or still draining.");
            }
            return current = new Registration(this, selfDisable, crash);
        }
    }

    internal void Bind(PluginHostedGeneration runtime)
    {
        runtime.Lifetime.SetSelfDisableHandler(reason => SelfDisableAsync(runtime, reason));
    }

    internal void BindCrash(PluginHostedGeneration runtime)
    {
        runtime.SetCrashHandler(reason => Crash(runtime, reason));
    }

    /// <summary>
    /// Returns the registration with Entered already raised, which the caller must balance with
    /// exactly one Release; returns null when disposed (report dropped) or when the report was
    /// queued.
    /// </summary>
    private Registration AcquireOrQueue(Pending report)
    {
        lock (gate)
        {
            if (disposed)
            {
                return null;
            }
            if (suspension is null &&
                current is { Closing: false, Ready: true } acquired)
            {
                acquired.Entered++;
                return acquired;
            }
            // A second report of the same kind for the same runtime object is not queued again, so
            // its reason is lost; a crash and a self-disable for one runtime can both sit in the
            // queue.
            if (!pending.Any(item => ReferenceEquals(item.Runtime, report.Runtime) &&
                                     item.Crashed == report.Crashed))
            {
                pending.Add(report);
            }
            return null;
        }
    }
    private async ValueTask SelfDisableAsync(PluginHostedGeneration runtime, string reason)
    {
        var registration = AcquireOrQueue(new Pending(runtime, reason, false));
        // No delivery now: retirement starts without waiting for quiescence, and a queued report
        // may still reach the policy later.
        if (registration is null)
        {
            await registry.BeginRetirementAsync(runtime, completeAfterQuiescence: false)
                   .ConfigureAwait(false);
            return;
        }
        Task consequences = null;
        try
        {
            // The awaited outer part is the policy's decision; the inner task is its consequences,
            // joined in the background while the registration stays entered.
            consequences = await registration.SelfDisable(runtime, reason)
                                             .ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            runtime.Lifetime.Record(Serilog.Events.LogEventLevel.Error, "LifecyclePolicy",
                "PluginRuntime", "SelfDisable", "Failed", error: failure);
            throw new InvalidOperationException(
                "Plugin self-disable policy failed " + ExceptionLogText.Cause(failure));
        }
        finally
        {
            // A failure or a null inner task leaves nothing to join, so the entry is released
            // here; otherwise JoinAsync releases it when the consequences finish.
            if (consequences is null)
            {
                Release(registration);
            }
            else
            {
                _ = JoinAsync(registration, consequences, runtime);
            }
        }
    }

    private void Crash(PluginHostedGeneration runtime, string reason)
    {
        Registration registration = null;
        try
        {
            registration = AcquireOrQueue(new Pending(runtime, reason, true));
            if (registration is null)
            {
                _ = registry.RetireAsync(runtime, completeAfterQuiescence: false);
                return;
            }
            var work = registration.Crash(runtime, reason, true);
            _ = JoinAsync(registration, work, runtime);
        }
        catch (Exception failure)
        {
            // Only a synchronous throw from the crash policy reaches here with a registration,
            // since JoinAsync never started, so one Release keeps the count balanced.
            if (registration is not null)
            {
                Release(registration);
            }
            runtime.Lifetime.Record(Serilog.Events.LogEventLevel.Error, "LifecyclePolicy",
                "PluginRuntime", "Crash", "Failed", error: failure);
        }
    }

    private void Enable(Registration registration)
    {
        Pending[] deferred;
        lock (gate)
        {
            if (disposed || registration.Closing || !ReferenceEquals(current, registration))
            {
                return;
            }
            // Ready is set even while suspended, so Resume can find this registration and flush
            // the queue then.
            registration.Ready = true;
            if (suspension is not null)
            {
                return;
            }
            deferred = pending.ToArray();
            pending.Clear();
            // Entered is raised by the batch size under the lock so each DeliverAsync Release
            // balances it; three queued reports raise it by three.
            registration.Entered += deferred.Length;
        }
        foreach (var report in deferred)
        {
            // SuppressFlow throws if flow is already suppressed, so it is used only when needed;
            // either way the deliveries start without the caller's ExecutionContext.
            if (ExecutionContext.IsFlowSuppressed())
            {
                _ = Task.Run(() => DeliverAsync(registration, report));
            }
            else
            {
                using (ExecutionContext.SuppressFlow())
                {
                    _ = Task.Run(() => DeliverAsync(registration, report));
                }
            }
        }
    }
    private async Task DeliverAsync(Registration registration, Pending report)
    {
        try
        {
            // A queued report is skipped when the registry holds a different generation object for
            // the same plugin id.
            if (registry.Capture().Any(owner => owner.Candidate.PluginId == report.Runtime.Candidate.PluginId &&
                                                !ReferenceEquals(owner, report.Runtime)))
            {
                return;
            }
            if (report.Crashed)
            {
                await registration.Crash(report.Runtime, report.Reason, true).ConfigureAwait(false);
                return;
            }
            var consequences = await registration.SelfDisable(report.Runtime, report.Reason)
                                                 .ConfigureAwait(false);
            // Unlike the direct path, deferred delivery awaits the consequences too, so the entry
            // is held until they finish and failures are only logged.
            await consequences.ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            report.Runtime.Lifetime.Record(Serilog.Events.LogEventLevel.Error,
                "LifecyclePolicy", "PluginRuntime", "DeferredReport", "Failed",
                error: failure);
        }
        finally
        {
            Release(registration);
        }
    }
    private async Task JoinAsync(Registration registration, Task work, PluginHostedGeneration runtime)
    {
        try
        {
            await work.ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            runtime.Lifetime.Record(Serilog.Events.LogEventLevel.Error, "LifecyclePolicy",
                "PluginRuntime", "Settle", "Failed", error: failure);
        }
        finally
        {
            Release(registration);
        }
    }
    private void Release(Registration registration)
    {
        lock (gate)
        {
            registration.Entered--;
            if (registration.Entered == 0)
            {
                suspension?.Drained.TrySetResult();
            }
            CompleteDetachment(registration);
        }
    }

    /// <summary>
    /// Runs under gate; detachment completes only once the registration is closing and nothing is
    /// in flight, dropping the policy delegates and freeing the slot for a new Attach.
    /// </summary>
    private void CompleteDetachment(Registration registration)
    {
        if (!registration.Closing || registration.Entered != 0)
        {
            return;
        }
        registration.SelfDisable = null;
        registration.Crash = null;
        if (ReferenceEquals(current, registration))
        {
            current = null;
        }
        registration.Detached.TrySetResult();
    }

    /// <summary>
    /// While a suspension exists new reports queue; its drain task completes at once if nothing is
    /// in flight, otherwise at the last Release.
    /// </summary>
    internal Suspension Suspend()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (suspension is not null)
            {
                throw new InvalidOperationException("Lifecycle delivery is already suspended.");
            }
            suspension = new Suspension(this);
            if (current is null || current.Entered == 0)
            {
                suspension.Drained.TrySetResult();
            }
            return suspension;
        }
    }
    private void Resume(Suspension suspended)
    {
        Registration deliverable;
        lock (gate)
        {
            if (!ReferenceEquals(suspension, suspended))
            {
                return;
            }
            suspension = null;
            // Cancels drain waiters still pending; if the drain already completed this does
            // nothing.
            suspended.Drained.TrySetCanceled();
            deliverable = current is { Closing: false, Ready: true } attached ? attached : null;
        }
        if (deliverable is not null)
        {
            Enable(deliverable);
        }
    }
    /// <summary>
    /// Later reports are dropped and go straight to retirement; the returned task is the current
    /// registration's detachment, completing when in-flight deliveries settle.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            disposed = true;
            pending.Clear();
            return current?.DisposeAsync() ?? ValueTask.CompletedTask;
        }
    }
    /// <summary>
    /// Dispose resumes at most once because the owner reference is swapped out atomically, and
    /// after that WaitForDrainAsync throws.
    /// </summary>
    internal sealed class Suspension(PluginLifecycleCallbacks owner) : IDisposable
    {
        private PluginLifecycleCallbacks current = owner;

        internal TaskCompletionSource Drained { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Task WaitForDrainAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in current) == null, this);
            return Drained.Task.WaitAsync(cancellationToken);
        }
        public void Dispose()
        {
            Interlocked.Exchange(ref current, null)?.Resume(this);
        }
    }
    /// <summary>
    /// Disposing sets Closing so no new reports are acquired; the returned task completes once
    /// Entered falls to zero and detachment finishes.
    /// </summary>
    internal sealed class Registration(
        PluginLifecycleCallbacks owner,
        Func<PluginHostedGeneration, string, ValueTask<Task>> selfDisable,
        Func<PluginHostedGeneration, string, bool, Task> crash) : IAsyncDisposable
    {
        private PluginLifecycleCallbacks current = owner;

        internal Func<PluginHostedGeneration, string, ValueTask<Task>> SelfDisable { get; set; } = selfDisable;
        internal Func<PluginHostedGeneration, string, bool, Task> Crash { get; set; } = crash;
        internal TaskCompletionSource Detached { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal int Entered { get; set; }
        internal bool Closing { get; set; }
        internal bool Ready { get; set; }

        internal void Enable()
        {
            current.Enable(this);
        }
        public ValueTask DisposeAsync()
        {
            // Repeated calls return the same Detached task; the gate lock is re-entrant when
            // reached from the owner's DisposeAsync.
            lock (current.gate)
            {
                Closing = true;
                current.CompleteDetachment(this);
                return new ValueTask(Detached.Task);
            }
        }
    }
    private sealed record Pending(PluginHostedGeneration Runtime, string Reason, bool Crashed);
}
