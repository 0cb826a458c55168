/*
 * Hosts at most one embedding model per instance, loaded from an installed pack, and turns
 * embedding requests into vectors with usage and provenance data. Start, load, unload and stop are
 * all handed to the shared lifetime object as state transitions, and `_stopGate` makes sure no
 * transition is accepted once a stop has begun. A load checks the pack, takes a lease, obtains a
 * backend, loads the weights and verifies them against the pack; on any failure the partial
 * ownership is released. If releasing the model or lease throws, `_releaseRequired` blocks Start,
 * Load and Embed until a later release succeeds. Dispose runs at most one stop and waits for it
 * and for the lifetime to go idle.
 */
using System.Collections.Frozen;
using System.Diagnostics;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Ggml;

namespace Taldenix.Inference.Tensor.Embedding;

/// <summary>Runs one exclusively-owned TensorSharp embedding model through an immutable pack.</summary>
public sealed class TensorEmbeddingInference : ITensorEmbeddingInference
{
    /// <summary>
    /// Source of pack definitions, install status and the leases that keep pack files available
    /// while a model is loaded.
    /// </summary>
    private readonly ITensorModelPackManager _packs;
    private readonly IEmbeddingModelLoader _loader;
    /// <summary>
    /// Receives every state transition and hands out the load, execution and unload scopes used
    /// below; StopCoreAsync disposes it.
    /// </summary>
    private readonly TensorModelLifetime _lifetime;
    /// <summary>
    /// Null only for the Cpu backend; otherwise it supplies the backend actually used at load time.
    /// </summary>
    private readonly GgmlRuntimeOwner? _runtimeOwner;

    /// <summary>
    /// `_model` and `_lease` are set together in LoadCoreAsync and cleared by
    /// ReleaseOwnedModelAsync; a load is refused while either is non-null.
    /// </summary>
    private TensorSharp.Models.Embeddings.IEmbeddingModel? _model;
    /// <summary>
    /// Set only after a verified load and reported in provenance; a release does not reset it.
    /// </summary>
    private TensorBackendKind _backend = TensorBackendKind.Unspecified;
    private TensorModelPackLease? _lease;
    /// <summary>
    /// Set only after the loaded model passes verification, and cleared when ownership is released.
    /// </summary>
    private TensorModelPackDefinition? _definition;
    private TensorEmbeddingArchitecture? _architecture;
    /// <summary>
    /// Guards the checks and acceptances in StartAsync, LoadAsync, UnloadAsync, StopAsync and
    /// DisposeAsync, so a stop cannot slip between a check and the transition it guards.
    /// </summary>
    private readonly object _stopGate = new();
    /// <summary>
    /// Set by the first accepted StopAsync and never reset; read outside the lock, hence volatile.
    /// </summary>
    private volatile bool _stopRequested;
    private volatile bool _disposed;
    /// <summary>
    /// Set when disposing the model or lease throws; cleared only when a later release gets through
    /// both disposals.
    /// </summary>
    private volatile bool _releaseRequired;
    /// <summary>
    /// Task of the current stop's completion source; non-null means a stop has started, and
    /// DisposeCoreAsync waits on it.
    /// </summary>
    private Task? _stopAttempt;
    /// <summary>
    /// Caches DisposeCoreAsync so repeated DisposeAsync calls share one task.
    /// </summary>
    private Task? _disposal;

    /// <summary>Creates an embedding instance that loads packs through TensorSharp.</summary>
    public TensorEmbeddingInference(
        ITensorModelPackManager packs,
        TensorBackendKind backend = TensorBackendKind.Unspecified,
        GgmlRuntimeOwner? runtimeOwner = null)
        : this(packs, new EmbeddingModelLoader(), backend, runtimeOwner)
    {
    }

    /// <summary>
    /// Lets a different model loader be supplied in place of the default one.
    /// </summary>
    internal TensorEmbeddingInference(
        ITensorModelPackManager packs,
        IEmbeddingModelLoader loader,
        TensorBackendKind backend = TensorBackendKind.Unspecified,
        GgmlRuntimeOwner? runtimeOwner = null)
    {
        ArgumentNullException.ThrowIfNull(packs);
        ArgumentNullException.ThrowIfNull(loader);
        // Only CPU or a native GGML backend is accepted. Unspecified is the same value as Auto: the
        // shared runtime owner picks the backend, and the pack is checked against the one it picks.
        if (backend is not TensorBackendKind.Cpu && !GgmlRuntimeOwner.IsNative(backend))
            throw new ArgumentOutOfRangeException(nameof(backend), "Embeddings run on managed CPU or a GGML backend.");

        _packs = packs;
        _loader = loader;
        RequestedBackend = backend;
        // The conditional binds looser than `??`: Cpu gets no runtime owner even if one is passed,
        // while any other backend uses the given owner or the shared one.
        _runtimeOwner = backend == TensorBackendKind.Cpu ? null : runtimeOwner
            ?? GgmlRuntimeOwner.GetOrCreate(null);
        _lifetime = new TensorModelLifetime(this);
    }

    /// <inheritdoc />
    public InferenceImplementationDescriptor Descriptor => EmbeddingSetup.Definition.Implementation;
    /// <inheritdoc />
    public event EventHandler<TensorEngineStatus>? EngineStatusChanged
    {
        add => _lifetime.EngineStatusChanged += value;
        remove => _lifetime.EngineStatusChanged -= value;
    }

    /// <inheritdoc />
    public Task<TensorModelObservation> GetObservationAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_lifetime.Observation);
    }

    /// <summary>The advisory initial device preference.</summary>
    public TensorBackendKind RequestedBackend { get; }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_stopGate)
        {
            // After a stop has begun, Start quietly does nothing, whereas Load and Embed throw
            // ObjectDisposedException.
            if (_stopRequested) return Task.CompletedTask;
            ThrowIfReleaseRequired();
            // Moves from Absent to Running with no model or backend attached.
            return _lifetime.AcceptAsync(
                TensorEngineState.Absent, null, null,
                _ => Task.FromResult(new TensorEngineStatus(null, null, TensorEngineState.Running, DateTimeOffset.UtcNow)),
                cancellationToken);
        }
    }

    /// <inheritdoc />
    public async Task<EmbeddingCapabilities> GetCapabilitiesAsync(
        string? modelId = null, CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        cancellationToken.ThrowIfCancellationRequested();
        // Read once, so a concurrent release cannot null the definition between the check and its
        // use.
        var definition = _definition;
        // The resident definition is reused when no ID is given or the ID matches; e.g. resident
        // "a" and a request for "b" triggers a search among registered embedding packs.
        if (definition is null || (modelId is not null && definition.Key.ModelId != modelId))
        {
            var packs = await _packs.GetDefinitionsAsync(cancellationToken).ConfigureAwait(false);
            definition = packs.FirstOrDefault(pack =>
                pack.Key.ModelId == modelId && pack.Capability == TensorCapability.Embedding)
                ?? throw new InferenceException(InferenceFailureCode.ModelUnavailable, "No embedding pack with that model ID is registered.");
        }
        // Throws UnsupportedFeature for packs that fail embedding validation.
        var architecture = Architecture(definition);
        return new EmbeddingCapabilities
        {
            Modalities = new[] { EmbeddingModality.Text }.ToFrozenSet(),
            NativeDimensions = architecture.NativeDimensions,
            SupportedDimensions = architecture.SupportedDimensions,
            MaximumInputTokens = architecture.MaximumInputTokens,
            ModelFingerprint = architecture.Fingerprint(definition)
        };
    }

    /// <inheritdoc />
    public async Task LoadAsync(TensorModelKey model, CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        ArgumentNullException.ThrowIfNull(model);
        TensorModelPackDefinition definition;
        try { definition = await _packs.GetRequiredDefinitionAsync(model, cancellationToken).ConfigureAwait(false); }
        catch (KeyNotFoundException) { throw new InferenceException(InferenceFailureCode.ModelUnavailable, "The embedding pack is not registered."); }
        // Guards against a pack manager answering for a different key, including a different
        // revision.
        if (definition.Key != model)
            throw new InferenceException(InferenceFailureCode.ModelUnavailable, "The pack manager returned another model.");

        var architecture = Architecture(definition);
        // Unspecified skips this check; LoadCoreAsync checks the backend the runtime owner
        // actually picks.
        if (RequestedBackend != TensorBackendKind.Unspecified && !definition.SupportedBackends.Contains(RequestedBackend))
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature, "The embedding pack does not support the requested backend.");
        // These checks run outside the gate, so they fail fast but a stop may begin meanwhile.
        var status = await _packs.GetStatusAsync(model, cancellationToken).ConfigureAwait(false);
        if (status.State != TensorModelPackState.Installed)
            throw new InferenceException(InferenceFailureCode.ModelUnavailable, "The embedding pack must be installed and verified before Load.");

        Task accepted;
        lock (_stopGate)
        {
            // Rechecked under the lock because a stop or a failed cleanup may have happened during
            // the awaits above.
            ThrowIfStopped();
            ThrowIfReleaseRequired();
            accepted = _lifetime.AcceptAsync(
                TensorEngineState.Starting, model,
                RequestedBackend == TensorBackendKind.Unspecified ? null : RequestedBackend,
                token => LoadCoreAsync(definition, architecture, token),
                cancellationToken);
        }
        // Awaited outside the lock, since a lock body cannot await and holding the gate would
        // block StopAsync.
        await accepted.ConfigureAwait(false);
    }

    private async Task<TensorEngineStatus> LoadCoreAsync(
        TensorModelPackDefinition definition, TensorEmbeddingArchitecture architecture, CancellationToken cancellationToken)
    {
        // The load scope is released on every exit, including the failure path below.
        using var execution = await _lifetime.EnterLoadAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfReleaseRequired();
        // Only one model per instance: a second Load without Unload fails here instead of
        // replacing the model.
        if (_model is not null || _lease is not null)
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature,
                "The previous embedding model ownership must be released before loading another model.");
        TensorModelPackLease lease;
        try { lease = await _packs.AcquireAsync(definition.Key, cancellationToken).ConfigureAwait(false); }
        catch (TensorModelPackException)
        { throw new InferenceException(InferenceFailureCode.ModelUnavailable, "The embedding pack must be installed and verified before Load."); }
        // Stored before the try so the failure path's release also returns the lease.
        _lease = lease;
        try
        {
            if (lease.Key != definition.Key) throw new InvalidDataException("The acquired embedding pack identifies another model.");
            // Acquire the shared backend before loading the weights.
            var backend = RequestedBackend;
            // With no runtime owner (Cpu), the requested backend is used as is.
            if (_runtimeOwner is not null)
            {
                backend = await _runtimeOwner.AcquireBackendAsync(RequestedBackend, cancellationToken).ConfigureAwait(false);
                // For example, Unspecified resolving to a GPU backend for a pack that lists only
                // Cpu fails here, and the lease is released.
                if (!definition.SupportedBackends.Contains(backend))
                    throw new InferenceException(InferenceFailureCode.UnsupportedFeature,
                        "The initialized backend is incompatible with this embedding pack.");
            }
            var model = await _loader.LoadAsync(definition, architecture, lease, backend, cancellationToken)
                .ConfigureAwait(false);
            // Assigned before verification so a mismatched or cancelled model is still disposed by
            // the release in the catch.
            _model = model;
            cancellationToken.ThrowIfCancellationRequested();
            // The loaded weights must report the pack's declared architecture and native vector
            // size.
            if (_model.Architecture != architecture.GgufArchitecture || _model.Dimensions != architecture.NativeDimensions)
                throw new InvalidDataException("The embedding model's architecture or vector size does not match its pack.");
            _definition = definition;
            _architecture = architecture;
            _backend = backend;
            // The lifetime is told about the model only after every check has passed.
            _lifetime.MarkLoaded(definition.Key, backend, null);
            return new TensorEngineStatus(definition.Key, backend, TensorEngineState.Ready, DateTimeOffset.UtcNow);
        }
        catch (Exception exception)
        {
            // If cleanup also fails, both errors are raised together and `_releaseRequired` is
            // already set.
            try { await ReleaseOwnedModelAsync().ConfigureAwait(false); }
            catch (Exception releaseFailure) { throw new AggregateException(exception, releaseFailure); }
            // Cancellation, already classified errors and disposal pass through unchanged.
            if (exception is OperationCanceledException or InferenceException or ObjectDisposedException) throw;
            // For example, the key mismatch's InvalidDataException becomes ModelCorrupt,
            // OutOfMemoryException becomes CapacityExhausted, and anything else
            // UnsupportedFeature.
            var code = exception is OutOfMemoryException ? InferenceFailureCode.CapacityExhausted
                : exception is InvalidDataException or NotSupportedException ? InferenceFailureCode.ModelCorrupt
                : InferenceFailureCode.UnsupportedFeature;
            throw new InferenceException(code, "The embedding model could not be loaded.", exception);
        }
    }

    /// <inheritdoc />
    public async Task<EmbeddingResult> EmbedAsync(EmbeddingRequest request, CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        ArgumentNullException.ThrowIfNull(request);
        var execution = await _lifetime.EnterExecutionAsync(
            request.Kind == EmbeddingInputKind.Query, cancellationToken).ConfigureAwait(false);
        try
        {
            // Rechecked after entry, because a stop or failed cleanup may have happened while
            // waiting for the execution scope.
            ThrowIfStopped();
            ThrowIfReleaseRequired();
            var definition = _definition!;
            // Only the model ID is compared; the request does not name a revision here.
            if (request.ModelId != definition.Key.ModelId)
                throw new InferenceException(InferenceFailureCode.ModelUnavailable, "The request does not identify the resident embedding model.");
            var started = Stopwatch.GetTimestamp();
            EmbeddingRun run;
            try
            {
                // Uses the execution scope's token rather than the caller's, so cancellation
                // arrives through the lifetime.
                run = await EmbeddingModelRuntime.EmbedAsync(_model!, _architecture!, request, execution.CancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is not OperationCanceledException and not InferenceException and not EmbeddingInputTooLongException)
            {
                throw new InferenceException(
                    exception is OutOfMemoryException ? InferenceFailureCode.CapacityExhausted : InferenceFailureCode.ExecutionFailed,
                    "The embedding model could not embed the supplied inputs.", exception);
            }
            return new()
            {
                Vectors = run.Vectors,
                Dimensions = run.Dimensions,
                ModelFingerprint = _architecture!.Fingerprint(definition),
                TruncatedInputs = run.TruncatedInputs,
                Usage = new EmbeddingUsage(run.InputTokens),
                Provenance = new InferenceProvenance
                {
                    ImplementationId = Descriptor.Id,
                    ModelId = definition.Key.ModelId,
                    ModelRevision = definition.Key.Revision,
                    Runtime = "TensorSharp",
                    RuntimeVersion = typeof(TensorSharp.Models.Embeddings.EmbeddingModel).Assembly
                        .GetName().Version?.ToString(),
                    Backend = _backend.ToString(),
                    Elapsed = Stopwatch.GetElapsedTime(started)
                }
            };
        }
        finally { await execution.DisposeAsync(); }
    }

    /// <inheritdoc />
    public Task UnloadAsync(CancellationToken cancellationToken = default)
    {
        // Unload after a stop has begun throws ObjectDisposedException instead of queuing a
        // transition.
        lock (_stopGate)
        {
            ThrowIfStopped();
            var observation = _lifetime.Observation;
            return _lifetime.AcceptAsync(
                TensorEngineState.Unloading, observation.Model, observation.Backend,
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
        var unloading = await _lifetime.EnterUnloadAsync(token).ConfigureAwait(false);
        // The lifetime is marked unloaded only if both the model and the lease were disposed
        // without error.
        try { await ReleaseOwnedModelAsync().ConfigureAwait(false); _lifetime.MarkUnloaded(); }
        finally { unloading?.Dispose(); }
    }

    private async Task ReleaseOwnedModelAsync()
    {
        // The model is disposed before the lease; if it throws, the lease is left alone and
        // `_releaseRequired` blocks further use.
        try { _model?.Dispose(); _model = null; }
        catch { _releaseRequired = true; throw; }
        try
        {
            if (_lease is not null) await _lease.DisposeAsync().ConfigureAwait(false);
            // Cleared only after a successful dispose, so a later release tries again.
            _lease = null;
        }
        catch { _releaseRequired = true; throw; }
        // Reaching this point means both owned resources are gone, so the instance may load again.
        _releaseRequired = false;
        _definition = null;
        _architecture = null;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        TaskCompletionSource completion;
        TensorModelObservation observation;
        lock (_stopGate)
        {
            // Does nothing when already disposed or a stop is in flight; a stop that failed has
            // completed, so another attempt may start.
            if (_disposed || _stopAttempt is { IsCompleted: false }) return Task.CompletedTask;
            _stopRequested = true;
            // Continuations run asynchronously so waiters on `_stopAttempt` do not run inline
            // inside StopCoreAsync's TrySet calls.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Published before the transition is accepted so DisposeCoreAsync can wait on it.
            _stopAttempt = completion.Task;
            observation = _lifetime.Observation;
            // If the transition is rejected synchronously, the completion is faulted so waiters on
            // `_stopAttempt` do not hang.
            try { return _lifetime.AcceptAsync(TensorEngineState.Stopping, observation.Model, observation.Backend, token => StopCoreAsync(completion, token), cancellationToken, terminal: true); }
            catch (Exception exception) { completion.TrySetException(exception); throw; }
        }
    }

    private async Task<TensorEngineStatus> StopCoreAsync(TaskCompletionSource completion, CancellationToken token)
    {
        try
        {
            await ReleaseModelAsync(token).ConfigureAwait(false);
            // The lifetime is disposed only after the model and lease are released, and
            // `_disposed` only after that.
            _lifetime.Dispose();
            _disposed = true;
            completion.TrySetResult();
            return new TensorEngineStatus(null, null, TensorEngineState.Stopped, DateTimeOffset.UtcNow);
        }
        catch (Exception exception) { completion.TrySetException(exception); throw; }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // The lock makes the check-and-assign atomic, so only one DisposeCoreAsync ever runs.
        lock (_stopGate) return new(_disposal ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        Task cleanup;
        Task stop;
        lock (_stopGate)
        {
            // Monitor locks are reentrant, so StopAsync may take `_stopGate` again here; after it
            // returns, `_stopAttempt` is set.
            stop = _stopAttempt is null ? StopAsync() : Task.CompletedTask;
            cleanup = _stopAttempt!;
        }
        // Waits for the stop transition, then for in-flight work to drain, then for the stop's own
        // completion.
        await stop.ConfigureAwait(false);
        await _lifetime.WhenIdleAsync().ConfigureAwait(false);
        await cleanup.ConfigureAwait(false);
    }

    private static TensorEmbeddingArchitecture Architecture(TensorModelPackDefinition definition)
    {
        // Validation failures raised as ArgumentException become UnsupportedFeature.
        try { return EmbeddingCompatibility.Validate(definition); }
        catch (ArgumentException) { throw new InferenceException(InferenceFailureCode.UnsupportedFeature, "This is not a compatible embedding pack."); }
    }

    private void ThrowIfStopped()
    {
        // Counts as stopped as soon as a stop is requested, before it has finished.
        ObjectDisposedException.ThrowIf(_stopRequested || _disposed, this);
    }
    private void ThrowIfReleaseRequired()
    {
        // Raised while a model or lease failed to dispose, until a later release succeeds.
        if (_releaseRequired)
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature,
                "The embedding model still owns resources after failed cleanup.");
    }
}
