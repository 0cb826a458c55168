using System.Text.Json;
using Taldenix.Inference.Common;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Taldenix.Agent.Host.Inference.Engine.Remote;
using Serilog;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>
/// Puts an engine process behind <see cref="ITensorModelInstance"/>: calls run in the
/// caller's order, the engine's observations are reported as lifecycle events, and the
/// process exiting while a model is loaded is reported as a crash.
/// </summary>
/// <param name="id">An instance id for the diagnostics.</param>
/// <param name="backend">The backend this instance loads models on.</param>
/// <param name="start">Starts the process and loads a model into it.</param>
internal class RemoteModelInstance(
    string id,
    TensorBackendKind backend,
    RemoteEngineStart start) : ITensorModelInstance
{

    private enum Intent
    {
        None,
        Load,
        Unload,
        Stop
    }

    private readonly Lock sync = new();

    private Task work = Task.CompletedTask;
    private RemoteTensorEngine? engine;
    private TensorModelKey? loadedModel;
    private CancellationTokenSource? loading;
    private TensorModelObservation observation = new(
        null, null, TensorEngineState.Unloaded, DateTimeOffset.UtcNow, null);

    private Intent intent;
    private bool started;
    private bool stopped;
    private bool disposed;

    /// <inheritdoc />
    public event EventHandler<TensorEngineStatus>? EngineStatusChanged;

    /// <summary>The instance id.</summary>
    internal string Id => id;

    /// <summary>The backend this instance loads models on.</summary>
    public TensorBackendKind RequestedBackend => backend;

    /// <summary>The process this instance is running, or <c>null</c>.</summary>
    internal RemoteTensorEngine? Engine
    {
        get
        {
            lock (sync)
                return engine;
        }
    }

    /// <summary>The model this instance loaded.</summary>
    internal TensorModelKey? LoadedModel
    {
        get
        {
            lock (sync)
                return engine is null ? null : loadedModel;
        }
    }

    #region ITensorModelInstance

    /// <inheritdoc />
    public Task<TensorModelObservation> GetObservationAsync(CancellationToken cancellationToken = default)
    {
        lock (sync)
            return Task.FromResult(observation);
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Start can happen only once, and never after a stop; repeated calls succeed silently
            // and raise no event.
            if (stopped || started)
                return Task.CompletedTask;
            started = true;
        }

        Raise(TensorEngineState.Started);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task LoadAsync(TensorModelKey model,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        CancellationTokenSource cancel;

        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (stopped || !started)
                throw new InvalidOperationException("The engine is not started.");

            // A load the caller has abandoned is cancelled here, not after the previous
            // event has finished loading.
            loading?.Cancel();
            // The previous load's source is cancelled but not disposed here; LoadCoreAsync
            // disposes it once its queued step has finished.
            cancel = loading = new CancellationTokenSource();
        }

        // The load runs later on the queue and its result is never returned. A failure reaches the
        // caller only as a Failed event.
        Enqueue(() => LoadCoreAsync(model, cancel));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task UnloadAsync(CancellationToken cancellationToken = default)
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            loading?.Cancel();
        }

        Enqueue(() => ReleaseAsync(Intent.Unload));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        lock (sync)
        {
            // Stop runs once. Later calls return at once, and it still works after disposal so
            // DisposeAsync can call it.
            if (stopped)
                return Task.CompletedTask;
            stopped = true;
            loading?.Cancel();
        }

        Enqueue(() => ReleaseAsync(Intent.Stop));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);

        Task queued;
        // StopAsync has already queued its release, so the snapshot of work includes that release.
        // disposed is set only after the snapshot, because StopAsync does not check it.
        lock (sync)
        {
            queued = work;
            disposed = true;
        }

        await queued.ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    #endregion
    #region Internals

    /// <summary>
    /// Loads <paramref name="model"/>, ending the process when the load is abandoned rather
    /// than leaving it holding a model nobody asked for.
    /// </summary>
    private async Task LoadCoreAsync(TensorModelKey model, CancellationTokenSource cancel)
    {
        try
        {
            await LoadOnceAsync(model, cancel).ConfigureAwait(false);
        }
        finally
        {
            lock (sync)
                if (ReferenceEquals(loading, cancel))
                    loading = null;

            cancel.Dispose();
        }
    }

    private async Task LoadOnceAsync(TensorModelKey model, CancellationTokenSource cancel)
    {
        if (cancel.IsCancellationRequested)
            return;

        // Changing models goes through the same release as an unload, so listeners see Unloading
        // and Unloaded before the new Loading.
        if (Engine is not null)
        {
            // A model change unloads the current one first.
            await ReleaseAsync(Intent.Unload).ConfigureAwait(false);
        }

        // While intent is Load, Report turns the engine's Loaded observations into Loading events.
        // Loaded itself is raised only after the process is recorded.
        lock (sync)
            intent = Intent.Load;

        RemoteTensorEngine loaded;
        try
        {
            loaded = await start(model, status => Report(model, status), cancel.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            lock (sync)
                intent = Intent.None;
            return;
        }
        catch (Exception error)
        {
            // An engine's error message is its own text, so the host's log does not carry it.
            Log.Warning("Engine {EngineId} could not load {Model} ({ErrorType}, exit code {ExitCode}); the engine's message is not logged",
                id, model, error.GetType().FullName, (error as RemoteEngineException)?.Exit?.ExitCode);
            lock (sync)
                intent = Intent.None;

            // Errors other than InferenceException or InvalidOperationException are wrapped in an
            // InvalidOperationException with the same message, so listeners see only those two
            // types.
            Raise(TensorEngineState.Failed, model,
                error: error is InferenceException or InvalidOperationException
                    ? error
                    : new InvalidOperationException(error.Message, error));
            return;
        }

        bool cancelled;
        lock (sync)
        {
            // Cancellation is checked again under the lock, because Unload or Stop can cancel
            // after start returns but before the engine is recorded.
            cancelled = cancel.IsCancellationRequested;
            if (!cancelled)
            {
                engine = loaded;
                loadedModel = model;
                intent = Intent.None;
            }
        }

        // The load was abandoned while the process was starting, so the process it returned is
        // ended at once instead of being kept for a model nobody asked for now.
        if (cancelled)
        {
            await StopProcessAsync(id, loaded).ConfigureAwait(false);
            return;
        }

        var reported = loaded.Status?.Observation;
        Raise(TensorEngineState.Loaded, model, reported);

        // The watch is not awaited. It outlives this queued step and reports an exit only while
        // this process is still the current one.
        _ = WatchAsync(loaded, model);
    }

    /// <summary>Stops this instance's process, if it has one, and reports it as released.</summary>
    private async Task ReleaseAsync(Intent reason)
    {
        RemoteTensorEngine? released;
        lock (sync)
        {
            released = engine;
            engine = null;
            intent = reason;
        }

        var state = reason == Intent.Stop
            ? TensorEngineState.Stopping
            : TensorEngineState.Unloading;
        var completed = reason == Intent.Stop
            ? TensorEngineState.Stopped
            : TensorEngineState.Unloaded;

        // With no process, a stop still raises Stopping and then Stopped. An unload raises only
        // Unloaded, so listeners always see a completed state.
        if (released is null)
        {
            if (reason == Intent.Stop)
                Raise(state);
            Raise(completed);
            return;
        }

        Raise(state);
        await StopProcessAsync(id, released).ConfigureAwait(false);
        // intent stays Unload or Stop while the process shuts down, so a Failed observation during
        // shutdown is logged as an unload failure.
        lock (sync)
            intent = Intent.None;
        Raise(completed);
    }

    /// <summary>
    /// Ends a process, logging whether its engine confirmed that the library released the
    /// model, read from the reply to the shutdown. The reply's text is its own and is not
    /// logged.
    /// </summary>
    private static async Task StopProcessAsync(string id, RemoteTensorEngine engine)
    {
        try
        {
            var stop = await engine.UnloadAsync().ConfigureAwait(false);
            var released = stop.Shutdown;
            // A missing reply and a reply with Released false are treated the same; only which of
            // the two happened is logged.
            if (released is null or { Released: false })
                Log.Warning("Engine {EngineId} exited without confirming that the library released its model ({Reply}); the engine's diagnostic is not logged",
                    id, stop.Shutdown is null ? "no reply to engine/shutdown" : "a reply without a release");
        }
        catch (Exception error)
        {
            // A failed shutdown request is logged and the release still completes; the engine's
            // message is not logged.
            Log.Warning("Engine {EngineId} failed its shutdown request ({ErrorType}); the engine's message is not logged",
                id, error.GetType().FullName);
        }
        finally
        {
            // The process is disposed even when the unload request throws.
            await engine.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Watches a loaded process for its exit and reports it as a crash, unless the instance
    /// stopped it first.
    /// </summary>
    private async Task WatchAsync(RemoteTensorEngine loaded, TensorModelKey model)
    {
        var exit = await loaded.Exited.ConfigureAwait(false);

        lock (sync)
        {
            // Only the process this instance still holds counts as crashed. A release or a model
            // change has already cleared or replaced engine before its process exits, so that exit
            // returns here without an event.
            if (!ReferenceEquals(engine, loaded))
                return;
            engine = null;
        }

        // The engine's fault notification and its reply race its exit: read it within a
        // bound rather than waiting out a process that never writes one.
        string reason;
        try
        {
            // Crashed is awaited only for CrashReasonWait, 5 seconds. After that the exit's own
            // diagnostic is used, or a text built from the exit code.
            reason = await loaded.Crashed.WaitAsync(CrashReasonWait).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            reason = exit.Diagnostic ?? $"The engine process exited with code {exit.ExitCode}.";
        }

        // The engine's text is its own; the host's log carries the observable facts.
        Log.Error("Engine {EngineId} process crashed while {Model} was loaded (exit code {ExitCode}, forced {Forced}); the reason is not logged",
            id, model, exit.ExitCode, exit.Forced);

        Raise(TensorEngineState.Failed, model,
            error: new InvalidOperationException(reason));

        await loaded.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Turns an engine observation into a lifecycle event: while a load is outstanding it is
    /// reported as loading; a failure during an unload or stop is logged.
    /// </summary>
    private void Report(TensorModelKey model, EngineStatus status)
    {
        Intent current;
        lock (sync)
            current = intent;

        switch (status.State)
        {
            case EngineState.Loaded when current is Intent.Load:
                Raise(TensorEngineState.Loading, model, status.Observation);
                break;

            case EngineState.Failed:
                if (current is Intent.Unload or Intent.Stop)
                    Log.Warning("Engine {EngineId} failed while unloading; the engine's diagnostic is not logged", id);
                break;
        }
    }

    private void Raise(TensorEngineState state, TensorModelKey? model = null,
        JsonElement? reported = null, Exception? error = null)
    {
        var observed = Observed(reported);
        var status = new TensorEngineStatus(
            observed?.Model ?? model, observed?.Backend, state, DateTimeOffset.UtcNow,
            error, observed?.ExpertPlacement);

        lock (sync)
        {
            // A repeated loading event is not reported again.
            if (observation.State == state && state == TensorEngineState.Loading)
                return;

            // The stored observation names a model and an expert placement only in the Loaded
            // state; every other state clears them.
            observation = new TensorModelObservation(
                state == TensorEngineState.Loaded ? status.Model : null,
                status.Backend, state, status.At,
                state == TensorEngineState.Loaded ? status.ExpertPlacement : null);
        }

        try
        {
            // Listeners are called outside the lock, and their exceptions are logged, so a failing
            // handler can neither block nor break the queue.
            EngineStatusChanged?.Invoke(this, status);
        }
        catch (Exception error_)
        {
            Log.Warning(error_, "A listener of engine {EngineId} failed on {State}", id, state);
        }
    }

    #endregion
    #region Helpers / Accessors for derivations

    private static TensorModelObservation? Observed(JsonElement? reported)
    {
        // Anything that is not a JSON object, including null, gives no observation, and Raise then
        // falls back to the model it was given.
        if (reported is not { ValueKind: JsonValueKind.Object } observation)
            return null;

        try
        {
            return JsonSerializer.Deserialize<TensorModelObservation>(observation, TensorJson.ModelObservation);
        }
        catch (JsonException error)
        {
            Log.Warning("An engine sent a model observation the library cannot read {Cause}", ExceptionLogText.Cause(error));
            return null;
        }
    }

    /// <summary>
    /// The process this instance is running, read for a request.
    /// </summary>
    /// <exception cref="InferenceException">
    /// The instance has no process, or the model '<paramref name="modelId"/>'.
    /// </exception>
    protected RemoteTensorEngine Loaded(string? modelId)
    {
        var engine = Engine;
        if (engine is null)
            throw new InferenceException(InferenceFailureCode.ModelUnavailable,
                $"Engine '{Id}' is not loaded.");
        // A null modelId accepts whatever model is loaded. Otherwise the loaded key's ModelId must
        // match it exactly.
        if (modelId is not null &&
            LoadedModel?.ModelId != modelId)
        {
            throw new InferenceException(InferenceFailureCode.ModelUnavailable,
                $"Engine '{Id}' has not loaded {modelId}.");
        }

        return engine;
    }

    /// <summary>Sends a method call that returns a document to a loaded process.</summary>
    protected Task<JsonElement> SendRunAsync(
        RemoteTensorEngine loaded,
        JsonElement request,
        Func<JsonElement, CancellationToken, ValueTask> onEvent,
        CancellationToken cancellationToken)
        => SendRunAsync(loaded, request, onEvent, (result, frames) => frames.Inline(result), cancellationToken);

    /// <summary>Sends a method call to a loaded process and decodes the result's frames.</summary>
    protected async Task<T> SendRunAsync<T>(
        RemoteTensorEngine loaded, JsonElement request,
        Func<JsonElement, CancellationToken, ValueTask> onEvent,
        Func<JsonElement, EngineFrames, T> read,
        CancellationToken cancellationToken)
    {
        try
        {
            return await loaded.RunAsync(request, onEvent, read, cancellationToken).ConfigureAwait(false);
        }
        catch (EngineFrameException error)
        {
            // A reply whose frame table does not describe the document cannot be read.
            Log.Error("Engine {EngineId} sent a reply whose binary frames cannot be read: {Reason}", Id, error.Message);
            throw new InferenceException(InferenceFailureCode.ProtocolFailure,
                $"Engine '{Id}' sent a reply whose binary frames cannot be read: {error.Message}", error);
        }
        catch (RemoteEngineRequestException error) when (error.Code == -32012)
        {
            throw new InferenceException(InferenceFailureCode.ModelUnavailable,
                $"Engine '{Id}' is not loaded.", error);
        }
        catch (RemoteEngineRequestException error) when (error.Code == -32014)
        {
            // The library ended the process on its own account. Its message is the
            // library's text; its code carries the rest.
            Log.Warning("Engine {EngineId} is ending after a native failure ({LibraryError}, code {Code}); the library's message is not logged",
                Id, error.LibraryError, error.Code);
            throw new InferenceException(InferenceFailureCode.ExecutionFailed,
                $"Engine '{Id}' stopped. {error.Message} The next request starts a fresh engine.",
                error);
        }
        catch (RemoteEngineRequestException error)
        {
            // The detail's text is the library's message for this engine's build, and the
            // host's log does not carry it.
            Log.Warning("Engine {EngineId} failed a run ({LibraryError}, code {Code}); the library's message is not logged",
                Id, error.LibraryError, error.Code);
            throw new InferenceException(InferenceFailureCode.ExecutionFailed,
                $"Engine '{Id}' failed the request: {error.Message}", error);
        }
        catch (RemoteEngineCrashedException error)
        {
            // Its message is the engine's own diagnostic.
            throw new InferenceException(InferenceFailureCode.ExecutionFailed,
                $"Engine '{Id}' stopped during the request: {error.Message} The next request starts a fresh engine.",
                error);
        }
    }

    /// <summary>Queues a step behind the previous one, keeping the caller's order.</summary>
    private void Enqueue(Func<Task> step)
    {
        // Each step is chained with ContinueWith rather than await, so it runs whether the
        // previous step succeeded, failed or was cancelled; one failed load never blocks the
        // unloads and stops queued behind it. Unwrap makes the chain wait for the async step
        // itself, not only for the delegate that started it.
        lock (sync)
            work = work.ContinueWith(_ => step(), CancellationToken.None,
                    TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
    }

    private static readonly TimeSpan CrashReasonWait = TimeSpan.FromSeconds(5);

    #endregion
}
