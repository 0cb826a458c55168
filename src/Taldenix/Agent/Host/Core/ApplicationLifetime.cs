/*
 * Coordinates the agent host's startup and shutdown as a chain of once-only phases. PrepareAsync
 * opens storage and prepares plugins. LoadPluginsAsync waits on that and then activates plugins
 * with a renderer's factory. CompleteStartupAsync waits on loading, marks the shell loaded,
 * restores the last session and finishes plugin startup. Each phase task is cached, and requesting
 * a phase before its predecessor throws. Flags, progress step and failure text sit behind one
 * lock, are read through GetStateAsync and are announced by change notifications, while
 * DisposeAsync starts one shutdown that cancels, disposes, settles the phases and drains the
 * relay.
 */
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Serilog;

namespace Taldenix.Agent.Host.Core;

public sealed class ApplicationLifetime(
    ICoreSessions sessions,
    SessionsRelay relay,
    PluginShellState shell,
    IPluginManagementLifecycle plugins,
    PluginRuntimeOperations runtime,
    ILogger logger,
    Func<CancellationToken, Task>? initialize = null)
    : IChangeNotifier, IAsyncDisposable
{
    /// <summary>
    /// The chain of phases running in the current async flow, shared by all instances, so
    /// DisposeAsync can tell whether it is being awaited from inside one of this instance's own
    /// phases.
    /// </summary>
    private static readonly AsyncLocal<Operation?> CurrentOperation = new();
    /// <summary>
    /// Guards the flags, step, failure text and phase tasks; logging and change notifications
    /// always happen after it is released.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Cancelled at the start of shutdown and observed by every startup phase; disposed only at the
    /// very end of ShutdownAsync.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    private Task? preparation, loading, completion, shutdown;
    private PluginGenerationFactory? factory;
    private Func<Task>? rendererCleanup;
    private bool closing, prepared, ready;
    private string? failure;
    private ApplicationStartupStep? step;
    /// <summary>
    /// Total step count used by ReportStep to turn a step number into overall progress.
    /// </summary>
    private const int StartupSteps = 4;
    private readonly ChangeSignal changes = new(nameof(ApplicationLifetime), logger);

    public Task<ApplicationState> GetStateAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Built under the lock so prepared, ready, closing, failure and step form one consistent
        // snapshot.
        lock (gate) return Task.FromResult(new ApplicationState(prepared, ready, closing, failure)
        {
            Step = step
        });
    }
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);
    public IReadOnlyList<AbandonedPluginGeneration> AbandonedPlugins => runtime is null ? [] : runtime.Abandoned;

    internal CancellationToken Stopping
    {
        get
        {
            // Once closing is set, callers get an already-cancelled token without reading the
            // source, which shutdown later disposes.
            lock (gate) return closing ? new CancellationToken(true) : stopping.Token;
        }
    }

    internal void RegisterRendererCleanup(Func<Task> cleanup)
    {
        ArgumentNullException.ThrowIfNull(cleanup);
        lock (gate)
        {
            // A cleanup registered after closing would never run, because ShutdownAsync reads
            // rendererCleanup only once.
            ObjectDisposedException.ThrowIf(closing, this);
            if (rendererCleanup is not null) throw new InvalidOperationException("Renderer cleanup is already registered.");
            rendererCleanup = cleanup;
        }
    }

    internal void ReportRendererFailure(Exception error)
    {
        lock (gate)
        {
            // Failures reported during shutdown are dropped so they cannot overwrite shutdown's
            // own outcome; ready is left unchanged.
            if (closing) return;
            failure = "Application renderer startup failed " + ExceptionLogText.Cause(error);
        }
        logger.Error(error, "Application renderer startup failed");
        Raise();
    }

    public Task PrepareAsync()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closing, this);
            // The ??= makes this one-shot: later calls return the same task, even if it faulted,
            // so a failed preparation is never retried.
            return preparation ??= RunStartupStepAsync(async () =>
            {
                ReportStep(1, "Opening storage and settings");
                if (initialize is not null) await initialize(stopping.Token).ConfigureAwait(false);
                ReportStep(2, "Preparing plugins");
                if (plugins is not null) await plugins.PrepareStartupAsync(stopping.Token).ConfigureAwait(false);
                // Only now may sessions hold the shared registries. Marking earlier
                // leaves read/complete/shutdown writes open for a session claim in
                // the window between plugin preparation and store initialization.
                lock (gate) prepared = true;
            });
        }
    }

    internal Task LoadPluginsAsync(PluginGenerationFactory rendererFactory)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closing, this);
            // The plugin host and the renderer's factory must be both present or both absent.
            if ((plugins is null) != (rendererFactory is null))
                throw new ArgumentException("The configured plugin host requires the window's plugin factory.", nameof(rendererFactory));
            if (loading is not null)
            {
                // Repeated calls with the same factory share one load; a different factory is
                // refused rather than starting a second activation.
                if (!ReferenceEquals(factory, rendererFactory)) throw new InvalidOperationException("The application already owns another renderer's plugin factory.");
                return loading;
            }
            // This local shadows the prepared field and captures the preparation task, so loading
            // awaits it and inherits its fault.
            var prepared = preparation ?? throw new InvalidOperationException("Application preparation must precede rendering.");
            factory = rendererFactory;
            return loading = RunStartupStepAsync(async () =>
            {
                await prepared.ConfigureAwait(false);
                stopping.Token.ThrowIfCancellationRequested();
                ReportStep(3, "Loading plugins");
                if (plugins is not null)
                    await plugins.ActivateStartupAsync(rendererFactory!, loading
                        => ReportStep(3, PluginLoadingLabel(loading), loading.Number / (double)loading.Count)).ConfigureAwait(false);
            });
        }
    }

    internal Task CompleteStartupAsync()
    {
        Task bound;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closing, this);
            // Captured under the lock so the lambda awaits the loading task that existed when
            // completion was created.
            bound = loading ?? throw new InvalidOperationException("Renderer-bound plugin loading must precede shell readiness.");
            return completion ??= RunStartupStepAsync(async () =>
            {
                await bound.ConfigureAwait(false);
                stopping.Token.ThrowIfCancellationRequested();
                shell.MarkLoaded();
                ReportStep(4, "Restoring your last session");
                await sessions.RestoreLastSessionAsync(stopping.Token).ConfigureAwait(false);
                // A failure here is logged but does not block readiness; only cancellation caused
                // by shutdown escapes.
                if (plugins is not null) try
                {
                    await plugins.CompleteStartupAsync(stopping.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stopping.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception failure)
                {
                    logger.Error("Application startup recovery completion could not be saved: {ErrorDetails}", LiveDiagnostics.ExceptionText(failure));
                }
                // Checked again so a shutdown that began during plugin completion cannot be
                // followed by a ready state.
                stopping.Token.ThrowIfCancellationRequested();
                lock (gate)
                {
                    // Readiness also clears any earlier failure text and the progress step, but
                    // only if shutdown has not begun.
                    if (!closing) { ready = true; this.failure = null; step = null; }
                }
                logger.Information("Agent-DS Successfully Loaded");
            });
        }
    }

    internal static string PluginLoadingLabel(PluginStartupLoading loading)
    {
        var failed = loading.FailedCount > 0 ? $" ({loading.FailedCount} failed)" : string.Empty;
        // With Number 3, Count 5, Name X, one failure and no recovery, this yields "Loading
        // plugins — 3 of 5: X (1 failed)"; the summary form appears only when an outcome exists
        // and Number equals Count.
        return loading.Outcome is null || loading.Number != loading.Count
            ? $"{(loading.IsRecovery ? "Recovering plugins" : "Loading plugins")} — {loading.Number} of {loading.Count}: {loading.Name}{failed}"
            : $"Plugins processed — {loading.Number} of {loading.Count}{failed}";
    }

    private void ReportStep(int number, string label, double within = 0)
    {
        lock (gate)
        {
            if (closing) return;
            // Progress is (number - 1 + within) / 4 with within clamped to 0..1, so step 1 starts
            // at 0 and step 4 at 0.75.
            step = new ApplicationStartupStep(number, StartupSteps, label, (number - 1 + Math.Clamp(within, 0, 1)) / StartupSteps);
        }
        logger.Information("Application startup step {StepNumber}: {Step}", number, label);
        Raise();
    }

    /// <summary>
    /// Runs the phase on the thread pool under a new Operation that links to the caller's, so a
    /// DisposeAsync awaited from inside can detect the reentry.
    /// </summary>
    private Task RunStartupStepAsync(Func<Task> action) => Task.Run(async () =>
    {
        using var operation = new Operation(this, CurrentOperation.Value);
        CurrentOperation.Value = operation;
        try
        {
            await LiveDiagnostics.RunAsync(logger, "Application.StartupPhase", action).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error)
        {
            lock (gate)
                failure = error is SessionStoreInUseException busy
                    ? busy.Message + "\nSession store: " + busy.StoreDirectory
                    : "Application startup failed " + ExceptionLogText.Cause(error);
            logger.Error(error, "Application startup failed");
            throw;
        }
        finally
        {
            // Subscribers are notified on success, failure and cancellation alike before the
            // operation chain is restored.
            Raise();
            CurrentOperation.Value = operation.Parent;
        }
    });

    public ValueTask DisposeAsync()
    {
        // Walks up the caller's operation chain and throws if any link is a still-active phase or
        // shutdown of this instance.
        for (var operation = CurrentOperation.Value; operation is not null; operation = operation.Parent)
            if (operation.IsActiveFor(this)) throw new InvalidOperationException("An application lifecycle callback cannot wait for its own shutdown.");
        // Fail before entering the one-shot shutdown or cancelling background work.
        // Waiting for plugin preparation/load on the Dispatcher thread deadlocks the
        // exact startup phases this callback is waiting to finish; closing or
        // relay-drain handlers can enqueue callbacks that same thread must run.
        relay.ThrowIfEventDrainReentrant();
        plugins?.ThrowIfShutdownReentrant();
        runtime?.ThrowIfShutdownReentrant();
        lock (gate)
        {
            // Repeated disposal returns the same shutdown task, including a faulted one; the local
            // named stopping shadows the field.
            if (shutdown is { } stopping) return new ValueTask(stopping);
            // Setting closing under the lock makes later phase calls throw ObjectDisposedException
            // and silences ReportStep and ReportRendererFailure.
            closing = true; ready = false;
            return new ValueTask(shutdown = Task.Run(ShutdownAsync));
        }
    }

    private async Task ShutdownAsync()
    {
        using var operation = new Operation(this, CurrentOperation.Value);
        CurrentOperation.Value = operation;
        try
        {
            Raise();
            // Cancellation comes first so phases waiting on the token unwind; plugins and runtime
            // are disposed before the phases are awaited.
            await LiveDiagnostics.RunAsync(logger, "Application.Cancel", () => stopping.CancelAsync()).ConfigureAwait(false);
            await LiveDiagnostics.RunAsync(logger, "Application.PluginsDispose", () => plugins?.DisposeAsync().AsTask() ?? Task.CompletedTask).ConfigureAwait(false);
            await LiveDiagnostics.RunAsync(logger, "Application.PluginRuntimeDispose", () => runtime?.DisposeAsync().AsTask() ?? Task.CompletedTask).ConfigureAwait(false);
            // SettleAsync swallows phase errors because each phase already recorded its own
            // failure.
            await Task.WhenAll([SettleAsync(preparation), SettleAsync(loading), SettleAsync(completion)]).ConfigureAwait(false);
            foreach (var abandoned in AbandonedPlugins)
                logger.Error("Application shutdown continues without plugin {PluginId} {PluginVersion} generation {GenerationId}; it missed its retirement deadline in {RetirementPhase}", abandoned.PluginId, abandoned.Version, abandoned.GenerationId, abandoned.Phase);
            // Renderer cleanup runs only after every startup phase has settled, and the relay is
            // drained after that.
            if (rendererCleanup is { } cleanup) await LiveDiagnostics.RunAsync(logger, "Application.RendererCleanup", cleanup).ConfigureAwait(false);
            await LiveDiagnostics.RunAsync(logger, "Application.SessionRelayDrain", () => relay.CloseEventsAsync()).ConfigureAwait(false);
            // Disposing the source last ensures no phase or disposal step still reads its token.
            stopping.Dispose();
        }
        catch (Exception error)
        {
            // Any failing step stops the remaining ones, records the failure and faults the cached
            // shutdown task.
            lock (gate) failure = "Application shutdown failed " + ExceptionLogText.Cause(error);
            logger.Error(error, "Application shutdown failed; host resources remain owned");
            throw;
        }
        finally
        {
            Raise();
            CurrentOperation.Value = operation.Parent;
        }
    }

    private static async Task SettleAsync(Task? operation)
    {
        if (operation is null) return;
        // Awaits only for completion; the outcome is discarded.
        try { await operation.ConfigureAwait(false); } catch (Exception) { }
    }

    private void Raise()
    {
        // Owned renderers invalidate before disposing the session service, and session
        // disposal also notifies relay subscribers. Never wait for the dispatcher: every
        // finite shutdown attempt must cancel, supervise, dispose, and report abandonment.
        changes.Send();
    }

    private sealed class Operation(ApplicationLifetime owner, Operation? parent) : IDisposable
    {
        private ApplicationLifetime? owner = owner;
        private int active = 1;
        internal Operation? Parent { get; } = parent;
        /// <summary>
        /// Matches only this lifetime while the operation is undisposed, so a finished phase left
        /// in the chain no longer counts as reentry.
        /// </summary>
        internal bool IsActiveFor(ApplicationLifetime value) => ReferenceEquals(owner, value) && Volatile.Read(ref active) != 0;
        public void Dispose() => Interlocked.Exchange(ref active, 0);
    }
}
