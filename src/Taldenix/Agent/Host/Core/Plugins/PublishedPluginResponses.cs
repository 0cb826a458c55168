using System.Diagnostics;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Containment for one plugin generation's authored async response callbacks.
/// </summary>
/// <remarks>
/// <para>
/// These callbacks are not invoked inline by the dispatcher. Enqueue returns
/// at once and one tracked worker drains the FIFO. Responses delivered
/// to one plugin are handled serially across internal asynchronous awaits.
/// Plugins synchronize shared state with their own synchronization objects;
/// the host provides cancellation, generation containment and isolated
/// failure reporting.
/// </para>
/// <para>
/// If one callback awaits another response, the nested callback is queued
/// behind the currently executing callback. Chained responses are therefore
/// handled in request completion order after the initiating callback has
/// completed.
/// </para>
/// </remarks>
internal sealed class PublishedPluginResponses : IDisposable
{
    private readonly PluginGenerationLifetime generation;
    private readonly PluginBinding<AgentPlugin> binding;
    private readonly object gate = new();
    private readonly Queue<PluginResponse> pending = new();
    private bool running;
    private bool disposed;
    private Task pump = Task.CompletedTask;

    internal PublishedPluginResponses(
        PluginGenerationLifetime generation,
        PluginPublicationState publication,
        AgentPlugin plugin)
    {
        this.generation = generation;
        binding = new PluginBinding<AgentPlugin>(
            generation, plugin, publication, static () => { });
        generation.OwnSubscription(this);
    }

    internal string PluginId => generation.PluginId;

    internal Guid GenerationId => generation.GenerationId;

    internal bool IsRegistered => binding.IsRegistered;

    /// <summary>The currently running delivery, or completed before one exists.</summary>
    internal Task WhenIdle
    {
        get { lock (gate) { return pump; } }
    }

    internal void Enqueue(PluginResponse response)
    {
        // Cheap early exit before taking the lock; the check is repeated under the lock because
        // the generation can stop accepting callbacks in between.
        if (!generation.CanReceiveCallbacks) return;
        lock (gate)
        {
            if (disposed || !generation.CanReceiveCallbacks) return;
            pending.Enqueue(response);
            // A worker is already draining the queue, so it will pick this response up; starting a
            // second worker would break one-at-a-time delivery.
            if (running) return;
            running = true;
            // Flow can only be suppressed once per scope, so when the caller already suppressed it
            // the worker is started without a second SuppressFlow call.
            if (ExecutionContext.IsFlowSuppressed())
            {
                pump = Task.Run(PumpAsync);
                return;
            }
            // The worker must not capture the caller's ambient context, such as async locals,
            // because it outlives the request that first enqueued a response.
            using var _ = ExecutionContext.SuppressFlow();
            pump = Task.Run(PumpAsync);
        }
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            PluginResponse response;
            lock (gate)
            {
                // Clearing running under the same lock as the empty check lets the next Enqueue
                // start a fresh worker without losing a response.
                if (disposed || !pending.TryDequeue(out response!))
                {
                    running = false;
                    return;
                }
            }

            using var lease = binding.Acquire(
                PluginInvocationKind.Callback);
            // A null lease means the binding refused this callback, so the response is dropped and
            // the loop moves on to the next one.
            if (lease is null) continue;

            long started = Stopwatch.GetTimestamp();
            generation.Record(
                LogEventLevel.Verbose,
                nameof(AgentPlugin.OnResponseReceived),
                "ResponseDispatcher",
                "Entry",
                "Entered",
                invocationId: lease.InvocationId);
            try
            {
                // Checking here avoids calling into the plugin once the generation's lifetime is
                // already cancelled; the cancellation is logged at Debug, not as a failure.
                generation.Lifetime.ThrowIfCancellationRequested();
                await lease.Handler.OnResponseReceived(
                    PluginResponseDispatcher.Capture(response),
                    generation.Lifetime).ConfigureAwait(false);
                generation.Record(
                    LogEventLevel.Verbose,
                    nameof(AgentPlugin.OnResponseReceived),
                    "ResponseDispatcher",
                    "Exit",
                    "Completed",
                    invocationId: lease.InvocationId,
                    elapsedMs:
                        Stopwatch.GetElapsedTime(started)
                            .TotalMilliseconds);
            }
            catch (OperationCanceledException)
                when (generation.Lifetime.IsCancellationRequested)
            {
                generation.Record(
                    LogEventLevel.Debug,
                    nameof(AgentPlugin.OnResponseReceived),
                    "ResponseDispatcher",
                    "Exit",
                    "Cancelled",
                    invocationId: lease.InvocationId);
            }
            catch (Exception failure)
            {
                generation.Record(
                    LogEventLevel.Error,
                    nameof(AgentPlugin.OnResponseReceived),
                    "ResponseDispatcher",
                    "Exit",
                    "Failed",
                    invocationId: lease.InvocationId,
                    elapsedMs:
                        Stopwatch.GetElapsedTime(started)
                            .TotalMilliseconds,
                    error: failure);
            }
        }
    }

    public void Dispose()
    {
        // Withdrawing the binding first keeps new leases from being handed out while the queue is
        // being cleared.
        binding.Withdraw();
        lock (gate)
        {
            disposed = true;
            // Queued responses are dropped; a callback that is already running is not awaited
            // here, and WhenIdle exposes it to callers.
            pending.Clear();
        }
    }
}
