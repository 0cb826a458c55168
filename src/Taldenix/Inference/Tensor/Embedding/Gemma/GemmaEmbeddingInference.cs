/*
 * Adapts an EmbeddingGemma model run through ONNX Runtime to the embedding interface, holding at
 * most one resident model with its pack lease. LoadAsync checks the pack definition, the requested
 * backend and the install state, then submits LoadCoreAsync to the TensorModelLifetime, which
 * acquires the lease and loads the model. EmbedAsync runs requests against that model and adds the
 * fingerprint and provenance to the result. UnloadAsync and StopAsync free the model and lease
 * through ReleaseOwnedModelAsync; StopAsync also disposes the lifetime, and DisposeAsync starts or
 * joins a stop. Transition requests are submitted under _stopGate, and a failed cleanup sets
 * _releaseRequired, which blocks later start, load and embed calls.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Embedding.Gemma;

using Common = Taldenix.Inference.Common;

/// <summary>
/// Embedding capability with EmbeddingGemma loaded in ONNX Runtime.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task", Justification = "The EmbeddingGemma load cannot cross the lifecycle lease.")]
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Usage", "CA2201:Do not raise reserved exception types", Justification = "OOM replacement cannot itself raise OOM.")]
public sealed class GemmaEmbeddingInference : ITensorEmbeddingInference
{
    private readonly ITensorModelPackManager _packs;
    private readonly IGemmaEmbeddingLoader _loader;
    /// <summary>
    /// Guards the stop flags and the submission of every lifetime transition, so a stop cannot slip
    /// between a caller's check and its request.
    /// </summary>
    private readonly object _stopGate = new();
    private readonly TensorModelLifetime _lifetime;

    /// <summary>
    /// Creates the embedding capability.
    /// </summary>
    /// <param name="packs">Installed and verified model packs.</param>
    /// <param name="backend">Explicit CPU or WebGPU request, or <see cref="TensorBackendKind.Unspecified"/> to follow the layer auto-resolution.</param>
    public GemmaEmbeddingInference(
        ITensorModelPackManager packs,
        TensorBackendKind backend = TensorBackendKind.Unspecified) : this(packs, new GemmaEmbeddingLoader(), backend)
    {
    }

    /// <summary>
    /// Takes the loader as a parameter so another loader can be supplied; the public constructor
    /// passes a new GemmaEmbeddingLoader.
    /// </summary>
    internal GemmaEmbeddingInference(
        ITensorModelPackManager packs,
        IGemmaEmbeddingLoader loader,
        TensorBackendKind backend)
    {
        ArgumentNullException.ThrowIfNull(packs);
        ArgumentNullException.ThrowIfNull(loader);
        // Only Unspecified, Cpu and WebGpu pass; any other kind is refused at construction, before
        // a pack is ever touched.
        if (backend is not (TensorBackendKind.Unspecified
            or TensorBackendKind.Cpu
            or TensorBackendKind.WebGpu))
            throw new Common.InferenceException(
                Common.InferenceFailureCode.UnsupportedFeature,
                "EmbeddingGemma supports CPU and WebGPU.");
        _packs = packs;
        _loader = loader;
        RequestedBackend = backend;
        _lifetime = new TensorModelLifetime(this);
    }

    /// <summary>
    /// Set only by LoadCoreAsync on success and cleared by ReleaseOwnedModelAsync; _lease and
    /// _definition follow the same path.
    /// </summary>
    private IGemmaEmbeddingModel? _model;
    private TensorBackendKind _backend;
    private TensorModelPackLease? _lease;
    private TensorModelPackDefinition? _definition;
    /// <summary>
    /// Set once a stop begins; never cleared, so every later start, load or embed call is refused.
    /// </summary>
    private volatile bool _stopRequested;
    private volatile bool _disposed;
    /// <summary>
    /// True while a model dispose or lease dispose has failed and resources may still be held;
    /// cleared only by a later successful release.
    /// </summary>
    private volatile bool _releaseRequired;
    /// <summary>
    /// Completion of the current stop attempt; faulted if that attempt failed, which lets a later
    /// StopAsync try again.
    /// </summary>
    private Task? _stopAttempt;
    /// <summary>
    /// Cached so every DisposeAsync call returns the same disposal task.
    /// </summary>
    private Task? _disposal;

    /// <inheritdoc />
    public TensorBackendKind RequestedBackend { get; }

    /// <inheritdoc />
    public Common.InferenceImplementationDescriptor Descriptor =>
        GemmaEmbeddingSetup.Definition.Implementation;

    /// <inheritdoc />
    public event EventHandler<TensorEngineStatus>? EngineStatusChanged
    {
        add => _lifetime.EngineStatusChanged += value;
        remove => _lifetime.EngineStatusChanged -= value;
    }

    /// <inheritdoc />
    public Task<TensorModelObservation> GetObservationAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Reports the lifetime's current observation without waiting on any transition.
        return Task.FromResult(_lifetime.Observation);
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_stopGate)
        {
            // Once a stop is requested, a start is quietly ignored rather than refused.
            if (_stopRequested)
                return Task.CompletedTask;

            ThrowIfReleaseRequired();
            // The start work only reports Idle; no model is loaded until LoadAsync.
            return _lifetime.AcceptAsync(
                TensorEngineState.Starting,
                null,
                null,
                _ => Task.FromResult(new TensorEngineStatus(null, null, TensorEngineState.Idle, DateTimeOffset.UtcNow)),
                cancellationToken);
        }
    }

    /// <inheritdoc />
    public async Task<Common.Embedding.EmbeddingCapabilities> GetCapabilitiesAsync(
        string? modelId = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        cancellationToken.ThrowIfCancellationRequested();
        var definition = _definition;
        // The cached definition is reused when a model is loaded and either no ID or the same ID
        // is asked for; otherwise the pack list is searched. With no load and no ID, the lookup
        // uses the EmbeddingGemma2 model ID.
        if (definition is null || modelId is not null && definition.Key.ModelId != modelId)
        {
            var definitions = await _packs.GetDefinitionsAsync(cancellationToken).ConfigureAwait(false);
            definition = definitions.FirstOrDefault(pack =>
                pack.Key.ModelId == (modelId ?? GemmaEmbeddingModels.EmbeddingGemma2.Key.ModelId)
                && pack.Capability == TensorCapability.Embedding)
                ?? throw new Common.InferenceException(
                    Common.InferenceFailureCode.ModelUnavailable,
                    "No embedding pack with that model ID is registered.");
        }
        GemmaEmbeddingModels.Validate(definition);
        // Dimensions (768) and token limit (8192) are fixed values; only the fingerprint comes
        // from the definition.
        return new Common.Embedding.EmbeddingCapabilities
        {
            Modalities = GemmaEmbeddingModels.Modalities,
            NativeDimensions = 768,
            SupportedDimensions = Array.AsReadOnly(new[] { 768 }),
            MaximumInputTokens = 8192,
            ModelFingerprint = GemmaEmbeddingModels.Fingerprint(definition)
        };
    }

    /// <inheritdoc />
    public async Task LoadAsync(
        TensorModelKey model,
        CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        ArgumentNullException.ThrowIfNull(model);
        TensorModelPackDefinition definition;
        try
        {
            definition = await _packs.GetRequiredDefinitionAsync(model, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (KeyNotFoundException)
        {
            // Maps the pack manager's missing key to a ModelUnavailable failure.
            throw new Common.InferenceException(
                Common.InferenceFailureCode.ModelUnavailable,
                "The embedding pack is not registered.");
        }
        // Guards against the pack manager answering with a definition for a different key.
        if (definition.Key != model)
            throw new Common.InferenceException(
                Common.InferenceFailureCode.ModelUnavailable,
                "The pack manager returned another model.");
        GemmaEmbeddingModels.Validate(definition);
        // An explicit backend is checked against the pack now; Unspecified is resolved later, in
        // LoadCoreAsync.
        if (RequestedBackend is not TensorBackendKind.Unspecified
            && !definition.SupportedBackends.Contains(RequestedBackend))
            throw new Common.InferenceException(
                Common.InferenceFailureCode.UnsupportedFeature,
                "The embedding pack does not support the requested backend.");
        // The definition alone is not enough: the pack must also report Installed before any lease
        // is requested.
        var status = await _packs.GetStatusAsync(model, cancellationToken).ConfigureAwait(false);
        if (status.State != TensorModelPackState.Installed)
            throw new Common.InferenceException(
                Common.InferenceFailureCode.ModelUnavailable,
                "The embedding pack must be installed and verified before Load.");
        Task loading;
        lock (_stopGate)
        {
            // Rechecked under the gate because a stop or a failed cleanup may have happened during
            // the awaits above.
            ThrowIfStopped();
            ThrowIfReleaseRequired();
            // Passes a null backend when none was requested, since the real one is not known until
            // LoadCoreAsync resolves it.
            loading = _lifetime.AcceptAsync(
                TensorEngineState.Loading,
                model,
                RequestedBackend is TensorBackendKind.Unspecified ? null : RequestedBackend,
                token => LoadCoreAsync(definition, token),
                cancellationToken);
        }
        await loading.ConfigureAwait(false);
    }

    private async Task<TensorEngineStatus> LoadCoreAsync(
        TensorModelPackDefinition definition,
        CancellationToken cancellationToken)
    {
        // Holds the lifetime's load scope for the whole method; it is released when the method
        // exits, on success or failure.
        using var _ = await _lifetime.EnterLoadAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfReleaseRequired();
        // Loading over a resident model or a held lease is refused; the previous one must be
        // released first.
        if (_model is not null || _lease is not null)
            throw new Common.InferenceException(
                Common.InferenceFailureCode.UnsupportedFeature,
                "The previous embedding model ownership must be released before loading another model.");
        TensorModelPackLease lease;
        try
        {
            lease = await _packs.AcquireAsync(definition.Key, cancellationToken).ConfigureAwait(false);
        }
        catch (TensorModelPackException exception)
        {
            throw new Common.InferenceException(
                Common.InferenceFailureCode.ModelUnavailable,
                "The embedding pack must be installed and verified before Load. " + exception.Message,
                exception);
        }
        // Stored before the checks below so the catch path's ReleaseOwnedModelAsync disposes the
        // lease on any failure.
        _lease = lease;
        try
        {
            if (lease.Key != definition.Key)
                throw new InvalidDataException("The acquired embedding pack identifies another model.");
            // Turns the requested backend, possibly Unspecified, into a concrete one, which must
            // then be in the pack's list.
            var selected = GemmaOnnxBackend.Resolve(RequestedBackend);
            if (!definition.SupportedBackends.Contains(selected))
                throw new Common.InferenceException(
                    Common.InferenceFailureCode.UnsupportedFeature,
                    "The EmbeddingGemma pack does not support the selected backend.");
            _model = await _loader.LoadAsync(lease, selected, cancellationToken).ConfigureAwait(false);
            // A cancellation that arrives after the model loads still fails the load, and the
            // catch block disposes the new model.
            cancellationToken.ThrowIfCancellationRequested();
            // Definition, backend and loaded state are recorded only after every step has
            // succeeded.
            _definition = definition;
            _backend = selected;
            _lifetime.MarkLoaded(definition.Key, selected);
            return new TensorEngineStatus(
                definition.Key,
                selected,
                TensorEngineState.Ready,
                DateTimeOffset.UtcNow);
        }
        catch (Exception exception)
        {
            try
            {
                await ReleaseOwnedModelAsync().ConfigureAwait(false);
            }
            catch (Exception releaseException)
            {
                // If cleanup also fails, both the load error and the cleanup error are reported
                // together; _releaseRequired may now be set.
                throw new AggregateException(exception, releaseException);
            }
            // Cancellation, inference and disposal errors pass through unchanged, including the
            // backend refusal above.
            if (exception is OperationCanceledException or Common.InferenceException or ObjectDisposedException)
                throw;
            // OutOfMemory maps to CapacityExhausted; InvalidData (such as the lease key mismatch
            // above) or NotSupported maps to ModelCorrupt; anything else maps to
            // UnsupportedFeature.
            var code = exception is OutOfMemoryException
                ? Common.InferenceFailureCode.CapacityExhausted
                : exception is InvalidDataException or NotSupportedException
                    ? Common.InferenceFailureCode.ModelCorrupt
                    : Common.InferenceFailureCode.UnsupportedFeature;
            throw new Common.InferenceException(code, "The embedding model could not be loaded.", exception);
        }
    }

    /// <inheritdoc />
    public async Task<Common.Embedding.EmbeddingResult> EmbedAsync(
        Common.Embedding.EmbeddingRequest request,
        CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        ArgumentNullException.ThrowIfNull(request);
        // The flag is true only for Document inputs. The scope stays open until the method
        // returns, and the model's EmbedAsync also receives it.
        await using var execution = await _lifetime.EnterExecutionAsync(
            request.Kind == Common.Embedding.EmbeddingInputKind.Document,
            cancellationToken).ConfigureAwait(false);
        // Rechecked after the wait, because a stop or a failed cleanup may have happened while
        // this request waited to enter.
        ThrowIfStopped();
        ThrowIfReleaseRequired();
        // Reads the definition recorded by LoadCoreAsync for the resident model.
        var definition = _definition!;
        // A request naming any other model ID is refused rather than served by the resident model.
        if (request.ModelId != definition.Key.ModelId)
            throw new Common.InferenceException(
                Common.InferenceFailureCode.ModelUnavailable,
                "The request does not identify the resident embedding model.");
        var started = Stopwatch.GetTimestamp();
        GemmaEmbeddingRun run;
        try
        {
            // Input-too-long, cancellation and inference exceptions pass through unchanged; any
            // other exception is wrapped, with OutOfMemory reported as CapacityExhausted.
            run = await _model!.EmbedAsync(request, execution).ConfigureAwait(false);
        }
        catch (Exception exception)
        when (exception is not OperationCanceledException and not Common.InferenceException
            and not Common.Embedding.EmbeddingInputTooLongException)
        {
            throw new Common.InferenceException(
                exception is OutOfMemoryException
                    ? Common.InferenceFailureCode.CapacityExhausted
                    : Common.InferenceFailureCode.ExecutionFailed,
                "The embedding model could not embed the supplied inputs.",
                exception);
        }
        // Dimensions repeats the fixed 768 given by GetCapabilitiesAsync. RuntimeVersion is the
        // ONNX Runtime assembly version and may be null.
        return new Common.Embedding.EmbeddingResult
        {
            Vectors = run.Vectors,
            Dimensions = 768,
            ModelFingerprint = GemmaEmbeddingModels.Fingerprint(definition),
            TruncatedInputs = run.TruncatedInputs,
            Usage = new Common.Embedding.EmbeddingUsage(run.InputTokens),
            Provenance = new Common.InferenceProvenance
            {
                ImplementationId = Descriptor.Id,
                ModelId = definition.Key.ModelId,
                ModelRevision = definition.Key.Revision,
                Runtime = "ONNX Runtime",
                RuntimeVersion = typeof(Microsoft.ML.OnnxRuntime.InferenceSession).Assembly.GetName().Version?.ToString(),
                Backend = _backend.ToString(),
                Elapsed = Stopwatch.GetElapsedTime(started)
            }
        };
    }

    /// <inheritdoc />
    public Task UnloadAsync(CancellationToken cancellationToken = default)
    {
        lock (_stopGate)
        {
            ThrowIfStopped();
            // The Unloading transition carries the current model and backend so observers can see
            // what is being unloaded.
            var current = _lifetime.Observation;
            return _lifetime.AcceptAsync(
                TensorEngineState.Unloading,
                current.Model,
                current.Backend,
                async token =>
                {
                    await ReleaseModelAsync(token).ConfigureAwait(false);
                    return new TensorEngineStatus(null, null, TensorEngineState.Unloaded, DateTimeOffset.UtcNow);
                },
                cancellationToken,
                terminal: true);
        }
    }

    private async Task ReleaseModelAsync(CancellationToken token)
    {
        // Takes the lifetime's unload scope before freeing anything; MarkUnloaded runs only if the
        // release succeeds.
        using var unloading = await _lifetime.EnterUnloadAsync(token).ConfigureAwait(false);
        await ReleaseOwnedModelAsync().ConfigureAwait(false);
        _lifetime.MarkUnloaded();
    }

    /// <summary>
    /// Disposes the model first and then the lease; _definition is cleared only when both succeed.
    /// </summary>
    private async Task ReleaseOwnedModelAsync()
    {
        try
        {
            _model?.Dispose();
            _model = null;
        }
        catch
        {
            // A model dispose failure rethrows at once, leaving the lease held and
            // _releaseRequired set.
            _releaseRequired = true;
            throw;
        }
        var failures = new List<Exception>();
        try
        {
            if (_lease is not null)
                await _lease.DisposeAsync().ConfigureAwait(false);
            _lease = null;
        }
        catch (Exception exception)
        {
            failures.Add(exception);
        }
        // A successful lease release clears a flag left by an earlier failure; a single failure is
        // rethrown with its original stack trace.
        _releaseRequired = failures.Count != 0;
        if (failures.Count == 1)
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures.Count > 1)
            throw new AggregateException(failures);
        _definition = null;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        Task waitForStop;
        lock (_stopGate)
        {
            // Returns at once when already disposed or while a stop is running; a stop that
            // completed, including a failed one, allows a new attempt.
            if (_disposed || _stopAttempt is { IsCompleted: false })
                return Task.CompletedTask;
            // Set before the transition is submitted, so calls arriving from now on see the stop.
            _stopRequested = true;
            // Continuations run asynchronously, so awaiters of _stopAttempt do not run inline on
            // the thread completing the stop.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _stopAttempt = completion.Task;
            var current = _lifetime.Observation;
            try
            {
                waitForStop = _lifetime.AcceptAsync(
                    TensorEngineState.Stopping,
                    current.Model,
                    current.Backend,
                    token => StopCoreAsync(completion, token),
                    cancellationToken,
                    terminal: true);
            }
            catch (Exception exception)
            {
                // Faults the attempt if submission throws synchronously, so _stopAttempt is
                // completed and a later stop can retry.
                completion.TrySetException(exception);
                throw;
            }
        }
        return waitForStop;
    }

    private async Task<TensorEngineStatus> StopCoreAsync(
        TaskCompletionSource completion,
        CancellationToken token)
    {
        try
        {
            await ReleaseModelAsync(token).ConfigureAwait(false);
            // The lifetime is disposed and _disposed is set only after the model and lease are
            // released.
            _lifetime.Dispose();
            _disposed = true;
            completion.TrySetResult();
            return new TensorEngineStatus(null, null, TensorEngineState.Disposed, DateTimeOffset.UtcNow);
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
            throw;
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // The lock is reentrant: DisposeCoreAsync runs synchronously up to its first await and
        // takes _stopGate again, and so does StopAsync.
        lock (_stopGate)
            return new ValueTask(_disposal ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        Task cleanup;
        Task stopping;
        lock (_stopGate)
        {
            // Starts a stop if none was ever attempted; otherwise the earlier attempt's outcome is
            // used.
            stopping = _stopAttempt is null ? StopAsync() : Task.CompletedTask;
            // Never null here, because StopAsync sets _stopAttempt before returning unless it
            // throws.
            cleanup = _stopAttempt!;
        }
        // Waits for the stop transition, then for the lifetime to become idle, then for the
        // attempt's own result, which rethrows a failed stop.
        await stopping.ConfigureAwait(false);
        await _lifetime.WhenIdleAsync().ConfigureAwait(false);
        await cleanup.ConfigureAwait(false);
    }

    /// <summary>
    /// Throws ObjectDisposedException as soon as a stop is requested, not only after disposal
    /// completes.
    /// </summary>
    private void ThrowIfStopped() => ObjectDisposedException.ThrowIf(_stopRequested || _disposed, this);

    /// <summary>
    /// Refuses new work while a failed cleanup may still hold the model or the lease.
    /// </summary>
    private void ThrowIfReleaseRequired()
    {
        if (_releaseRequired)
            throw new Common.InferenceException(
                Common.InferenceFailureCode.UnsupportedFeature,
                "The embedding model still owns resources after failed cleanup.");
    }
}
