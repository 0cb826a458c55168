/*
 * Runs a text-to-image model through TensorSharp and manages when that model is loaded and
 * released. LoadAsync checks the model pack definition, the resolved backend and the install
 * state, then hands the real load to the shared lifetime object. That load fills the model, lease,
 * backend and definition fields, which GenerateAsync later reads to produce one PNG per requested
 * image. UnloadAsync and StopAsync both clear those fields through ReleaseModelAsync. StopAsync
 * also marks the instance disposed and disposes a coordinator this instance created. Generating
 * before a successful load fails with ModelUnavailable.
 */
using System.Diagnostics;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Image;
using Taldenix.Inference.Tensor.Common;
using TensorSharp.Models.Media;

namespace Taldenix.Inference.Tensor.Image.Supra;

/// <summary>Native Supra2-IMG generation over TensorSharp.</summary>
public sealed class SupraImageInference : ITensorImageInference
{
    /// <summary>
    /// DefaultSteps applies when a request leaves Steps null, and MaximumCount bounds the image
    /// count both in ValidateRequest and in the reported capabilities.
    /// </summary>
    private const int DefaultSteps = 50, MaximumCount = 4;
    private const float DefaultGuidance = 3f;
    private readonly ITensorModelPackManager _packs;
    /// <summary>
    /// Set only after a successful load and cleared on release; while it is null,
    /// ValidateModelIdAsync matches against the pack catalogue instead of the bound model.
    /// </summary>
    private TensorModelPackDefinition? _definition;
    private readonly ISupraModelLoader _loader;
    private readonly TensorBackendKind _requestedBackend;
    private readonly TensorExecutionCoordinator _coordinator;
    /// <summary>
    /// True only when the constructor created the coordinator itself, so StopAsync never disposes a
    /// coordinator supplied by the caller.
    /// </summary>
    private readonly bool _ownsCoordinator;
    private readonly TensorModelLifetime _lifetime;
    /// <summary>
    /// The pack lease is held for as long as the model is loaded and is released in
    /// ReleaseModelAsync after the model is disposed.
    /// </summary>
    private TensorModelPackLease? _modelLease;
    private ISupraImageModel? _model;
    private TensorBackendKind? _loadedBackend;
    private bool _disposed;

    /// <summary>Creates the runtime.</summary>
    public SupraImageInference(ITensorModelPackManager packs,
        TensorBackendKind backend = TensorBackendKind.Auto,
        TensorExecutionCoordinator? coordinator = null)
        : this(packs, new SupraModelLoader(), backend, coordinator)
    {
    }

    /// <summary>
    /// The public constructor forwards here with a new SupraModelLoader, so this overload is where
    /// another loader can be supplied.
    /// </summary>
    internal SupraImageInference(ITensorModelPackManager packs, ISupraModelLoader loader,
        TensorBackendKind backend = TensorBackendKind.Auto,
        TensorExecutionCoordinator? coordinator = null)
    {
        ArgumentNullException.ThrowIfNull(packs);
        ArgumentNullException.ThrowIfNull(loader);
        _packs = packs;
        _loader = loader;
        _lifetime = new(this);
        _requestedBackend = backend;
        // With no coordinator passed in, a private one is created and flagged as owned on the next
        // line.
        _coordinator = coordinator ?? new();
        _ownsCoordinator = coordinator is null;
    }

    /// <summary>Explicit implementation descriptor.</summary>
    public InferenceImplementationDescriptor Descriptor => SupraSetup.Definition.Implementation;

    /// <summary>Reports the fixed generation limits.</summary>
    public async Task<ImageCapabilities> GetCapabilitiesAsync(string? modelId = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        // A null model id passes; a non-null id must match a suitable pack or the loaded model.
        await ValidateModelIdAsync(modelId, cancellationToken).ConfigureAwait(false);
        // The limits are fixed: one 256x256 size and at most MaximumCount images, the same bounds
        // ValidateRequest enforces.
        return new ImageCapabilities
        {
            SupportedSizes = [new(256, 256)],
            SupportsNegativePrompt = InferenceSupport.Unsupported,
            SupportsSeed = InferenceSupport.Supported,
            SupportsSteps = InferenceSupport.Supported,
            SupportsGuidanceScale = InferenceSupport.Supported,
            MaximumImageCount = MaximumCount,
        };
    }

    /// <summary>Generates PNG images.</summary>
    public async Task<ImageGenerationResult> GenerateAsync(ImageGenerationRequest request,
        IProgress<ImageGenerationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        // Validation runs before Queued is reported and before the execution lease is entered, so
        // a bad request fails without waiting for the model.
        ValidateRequest(request);
        progress?.Report(new(ImageGenerationStage.Queued));
        // The execution lease's token, not the caller's, cancels the work below, and the outer
        // finally releases the lease on every exit path.
        TensorModelLifetime.ExecutionLease modelUse = await _lifetime.EnterExecutionAsync(false, cancellationToken).ConfigureAwait(false);
        try
        {
            // The model id is checked again inside the lease, because a load or unload may have
            // finished while waiting.
            await ValidateModelIdAsync(request.ModelId, cancellationToken).ConfigureAwait(false);
            // This can be null when nothing is loaded; the _model check below then throws
            // ModelUnavailable before definition is used.
            TensorModelPackDefinition definition = _definition!;
            CancellationToken executionToken = modelUse.CancellationToken;
            ISupraImageModel model = _model ?? throw new InferenceException(InferenceFailureCode.ModelUnavailable, "The Supra image model was not loaded.");
            TensorBackendKind backend = _loadedBackend ?? throw new InferenceException(InferenceFailureCode.BackendUnavailable, "The Supra backend was not loaded.");
            // Access is serialized per model key and backend, and the await using holds it until
            // the method returns.
            await using IAsyncDisposable execution = await _coordinator.AcquireAsync(definition.Key, backend, executionToken).ConfigureAwait(false);
            int steps = request.Steps ?? DefaultSteps;
            float guidance = (float)(request.GuidanceScale ?? DefaultGuidance);
            // An unseeded request starts at 0, so results repeat; image i uses baseSeed + i, so
            // seed 10 with count 3 gives seeds 10, 11 and 12.
            long baseSeed = request.Seed ?? 0;
            long started = Stopwatch.GetTimestamp();
            List<GeneratedImage> images = new(request.Count);
            try
            {
                for (int imageIndex = 0; imageIndex < request.Count; imageIndex++)
                {
                    // Cancellation is checked between images, and images already produced are
                    // discarded when it throws.
                    executionToken.ThrowIfCancellationRequested();
                    long seed = baseSeed + imageIndex;
                    progress?.Report(new(ImageGenerationStage.EncodingPrompt));
                    // Step progress is reported across the whole request as offset * maximum +
                    // value out of Count * maximum; with 50 steps and 4 images, step 20 of the
                    // second image reports 70 of 200.
                    int offset = imageIndex;
                    // The synchronous Generate call runs on the thread pool, and the same token
                    // reaches both Task.Run and the model.
                    byte[] image = await Task.Run(() =>
                    {
                        byte[] pixels = model.Generate(request.Prompt, seed, steps, guidance, (value, maximum) =>
                            progress?.Report(new(ImageGenerationStage.Generating, offset * maximum + value, request.Count * maximum)),
                            () => progress?.Report(new(ImageGenerationStage.Decoding)), executionToken);
                        // Pixels are encoded as a 256 by 256 image with 3 channels, the only size
                        // ValidateRequest accepts.
                        return MediaCodecs.Image.EncodePng(pixels, 256, 256, 3);
                    }, executionToken).ConfigureAwait(false);
                    images.Add(new()
                    {
                        ContentType = "image/png",
                        Data = image,
                        Seed = seed,
                    });
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException and not InferenceException)
            {
                // Any failure except cancellation or an InferenceException becomes ExecutionFailed
                // with the original as inner exception; those two pass through unchanged.
                throw new InferenceException(InferenceFailureCode.ExecutionFailed,
                    "Supra2-IMG failed while generating an image.", exception);
            }
            // Completed is reported only after every requested image has been generated.
            progress?.Report(new(ImageGenerationStage.Completed));
            return new()
            {
                Images = images,
                Provenance = new()
                {
                    ImplementationId = Descriptor.Id,
                    ModelId = definition.Key.ModelId,
                    ModelRevision = definition.Key.Revision,
                    Runtime = "TensorSharp",
                    RuntimeVersion = TensorSharpRelease.Version,
                    Backend = backend.ToString(),
                    Elapsed = Stopwatch.GetElapsedTime(started),
                },
            };
        }
        finally
        {
            if (modelUse is not null) await modelUse.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public event EventHandler<TensorEngineStatus>? EngineStatusChanged
    {
        // Subscriptions go straight to the lifetime object, which raises the status changes.
        add => _lifetime.EngineStatusChanged += value;
        remove => _lifetime.EngineStatusChanged -= value;
    }

    /// <inheritdoc />
    public Task<TensorModelObservation> GetObservationAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // There is no disposed check here, so the last observation stays readable after a stop.
        return Task.FromResult(_lifetime.Observation);
    }

    /// <inheritdoc />
    public TensorBackendKind RequestedBackend => _requestedBackend;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Once a stop has been accepted, starting does nothing instead of throwing; otherwise the
        // start transition reports NoModelLoaded without loading anything.
        if (_lifetime.StopAccepted) return Task.CompletedTask;
        return _lifetime.AcceptAsync(TensorEngineState.Starting, null, null,
            _ => Task.FromResult(new TensorEngineStatus(null, null, TensorEngineState.NoModelLoaded, DateTimeOffset.UtcNow)),
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task LoadAsync(TensorModelKey model, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(model);
        cancellationToken.ThrowIfCancellationRequested();
        TensorModelPackDefinition definition;
        try
        {
            // An unknown model key is reported as ModelUnavailable rather than
            // KeyNotFoundException.
            definition = await _packs.GetRequiredDefinitionAsync(model, cancellationToken).ConfigureAwait(false);
        }
        catch (KeyNotFoundException exception)
        {
            throw new InferenceException(InferenceFailureCode.ModelUnavailable, exception.Message, exception);
        }
        // A definition that fails the compatibility check is reported as UnsupportedFeature.
        try { SupraModelCompatibility.Validate(definition); }
        catch (ArgumentException exception) { throw new InferenceException(InferenceFailureCode.UnsupportedFeature, "The model pack is not supported by Supra.", exception); }
        // Auto resolves to Cuda when the CUDA backend is available and to Cpu otherwise; an
        // explicit backend is kept as given.
        TensorBackendKind backend = await Task.Run(() => ResolveBackend(_requestedBackend), cancellationToken).ConfigureAwait(false);
        // There is no fallback: for example, Auto resolving to Cuda for a pack that lists only Cpu
        // fails here.
        if (!definition.SupportedBackends.Contains(backend))
        {
            throw new InferenceException(InferenceFailureCode.BackendUnavailable,
                $"Model pack '{definition.Key}' does not support backend '{backend}'.");
        }
        // The pack must be Installed; its status detail becomes the message when present.
        TensorModelPackStatus packStatus = await _packs.GetStatusAsync(model, cancellationToken).ConfigureAwait(false);
        if (packStatus.State != TensorModelPackState.Installed)
        {
            throw new InferenceException(InferenceFailureCode.ModelUnavailable,
                packStatus.Detail ?? $"Model pack '{definition.Key}' is not installed.");
        }
        // All checks above throw before the Loading transition is requested, and the loader itself
        // runs inside the lifetime with the token it supplies.
        await _lifetime.AcceptAsync(TensorEngineState.Loading, model, backend,
            token => LoadCoreAsync(definition, backend, token),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs under the lifetime's load guard, acquires the pack lease, loads the model and publishes
    /// it to the fields, or releases everything it took on failure.
    /// </summary>
    private async Task<TensorEngineStatus> LoadCoreAsync(TensorModelPackDefinition definition,
        TensorBackendKind backend, CancellationToken cancellationToken)
    {
        using System.IDisposable loading = await _lifetime.EnterLoadAsync(cancellationToken).ConfigureAwait(false);
        TensorModelPackLease lease;
        try
        {
            // Lease failures from the pack manager surface as ModelUnavailable.
            lease = await _packs.AcquireAsync(definition.Key, cancellationToken).ConfigureAwait(false);
        }
        catch (TensorModelPackException exception)
        {
            throw new InferenceException(InferenceFailureCode.ModelUnavailable, exception.Message, exception);
        }
        ISupraImageModel? loadedModel = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            loadedModel = await _loader.LoadAsync(lease, backend, cancellationToken).ConfigureAwait(false);
            // A load that finishes after cancellation is discarded instead of published.
            cancellationToken.ThrowIfCancellationRequested();
            // The lifetime is marked loaded before the fields are assigned, and the fields are
            // then set together.
            _lifetime.MarkLoaded(definition.Key, backend);
            _model = loadedModel;
            _modelLease = lease;
            _loadedBackend = backend;
            _definition = definition;
            // Clearing the local hands ownership to _model, so the catch blocks below cannot
            // dispose the published model.
            loadedModel = null;
            return new(definition.Key, backend, TensorEngineState.Ready, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the partial model and the lease are released, and the cancellation
            // is rethrown as is.
            loadedModel?.Dispose();
            await lease.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        catch (Exception exception)
        {
            loadedModel?.Dispose();
            await lease.DisposeAsync().ConfigureAwait(false);
            if (exception is InferenceException) throw;
            // Load failures are classified: OutOfMemoryException becomes CapacityExhausted,
            // InvalidDataException becomes ModelCorrupt, and anything else becomes
            // BackendUnavailable.
            throw new InferenceException(exception is OutOfMemoryException
                ? InferenceFailureCode.CapacityExhausted
                : exception is InvalidDataException ? InferenceFailureCode.ModelCorrupt : InferenceFailureCode.BackendUnavailable,
                $"TensorSharp could not load Supra2-IMG on backend '{backend}'.", exception);
        }
    }

    /// <inheritdoc />
    public Task UnloadAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // The current model and backend are captured so the Unloading transition reports what is
        // being released.
        TensorModelObservation observed = _lifetime.Observation;
        return _lifetime.AcceptAsync(TensorEngineState.Unloading, observed.Model, observed.Backend,
            async token =>
            {
                await ReleaseModelAsync(token).ConfigureAwait(false);
                return new TensorEngineStatus(null, null, TensorEngineState.Unloaded, DateTimeOffset.UtcNow);
            }, cancellationToken,
            terminal: true);
    }
    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Repeated stops return at once, so DisposeAsync after StopAsync does no second shutdown.
        if (_lifetime.StopAccepted) return Task.CompletedTask;
        TensorModelObservation observed = _lifetime.Observation;
        return _lifetime.AcceptAsync(TensorEngineState.ShuttingDown, observed.Model, observed.Backend,
            async token =>
            {
                await ReleaseModelAsync(token).ConfigureAwait(false);
                // The disposed flag is set only after the model is released, inside the accepted
                // stop operation.
                _disposed = true;
                if (_ownsCoordinator) _coordinator.Dispose();
                _lifetime.Dispose();
                return new TensorEngineStatus(null, null, TensorEngineState.Stopped, DateTimeOffset.UtcNow);
            }, cancellationToken, terminal: true, finishStop: true);
    }

    /// <summary>Releases the model after load and generation operations complete.</summary>
    public async ValueTask DisposeAsync()
    {
        // Disposal stops the runtime, then waits until the lifetime reports idle, so load and
        // generation work in flight can finish first.
        await StopAsync().ConfigureAwait(false);
        await _lifetime.WhenIdleAsync().ConfigureAwait(false);
    }

    private async Task ReleaseModelAsync(CancellationToken urgency)
    {
        // Release happens under the lifetime's unload guard, which is disposed in the finally even
        // if releasing throws.
        System.IDisposable unloading = await _lifetime.EnterUnloadAsync(urgency).ConfigureAwait(false);
        try
        {
            // The model is disposed before its pack lease, then every loaded field is cleared so
            // ValidateModelIdAsync falls back to the catalogue.
            _model?.Dispose();
            _model = null;
            if (_modelLease is not null) await _modelLease.DisposeAsync().ConfigureAwait(false);
            _modelLease = null;
            _loadedBackend = null;
            _definition = null;
            _lifetime.MarkUnloaded();
        }
        finally { unloading?.Dispose(); }
    }

    private static void ValidateRequest(ImageGenerationRequest request)
    {
        // A null References collection throws ArgumentNullException, while an empty one is
        // required.
        ArgumentNullException.ThrowIfNull(request.References);
        if (request.References.Count != 0)
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature, "Supra2-IMG does not support image references.");
        if (string.IsNullOrWhiteSpace(request.Prompt))
            throw new InferenceException(InferenceFailureCode.InvalidRequest, "An image prompt is required.");
        // An empty negative prompt is allowed; only non-empty text is rejected.
        if (!string.IsNullOrEmpty(request.NegativePrompt))
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature, "Supra2-IMG does not support a negative prompt.");
        // Width and Height default to 256, so omitting them passes.
        int size = request.Width ?? 256, height = request.Height ?? 256;
        if (size != 256 || height != 256)
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature, $"Supra2-IMG supports only {256}x{256} images.");
        int count = request.Count;
        if (count is < 1 or > MaximumCount)
            throw new InferenceException(InferenceFailureCode.InvalidRequest, $"Image count must be between 1 and {MaximumCount}.");
        // A null Steps does not match the pattern and passes; 0 or 201 is rejected.
        if (request.Steps is < 1 or > 200)
            throw new InferenceException(InferenceFailureCode.InvalidRequest, "Steps must be between 1 and 200.");
        // A null guidance passes; NaN and values outside 0 to 20, including both infinities, are
        // rejected.
        if (request.GuidanceScale is < 0 or > 20 or double.NaN)
            throw new InferenceException(InferenceFailureCode.InvalidRequest, "Guidance scale must be a finite value between 0 and 20.");
    }

    private async Task ValidateModelIdAsync(string? modelId, CancellationToken cancellationToken)
    {
        // With no model loaded, any pack definition with this id, image generation capability and
        // this runtime architecture counts; once loaded, only the loaded model id matches.
        bool matches = _definition is null
            ? (await _packs.GetDefinitionsAsync(cancellationToken).ConfigureAwait(false)).Any(definition =>
                definition.Key.ModelId == modelId && definition.Capability == TensorCapability.ImageGeneration &&
                definition.RuntimeArchitecture == "supra2-dit-flan-t5-sd-vae")
            : modelId == _definition.Key.ModelId;
        // A null id is always accepted, whatever the match result.
        if (modelId is not null && !matches)
        {
            throw new InferenceException(InferenceFailureCode.ModelUnavailable,
                $"Model '{modelId}' is not bound to this Supra2-IMG runtime.");
        }
    }

    private static TensorBackendKind ResolveBackend(TensorBackendKind backend) =>
        backend == TensorBackendKind.Auto
            ? TensorSharp.Cuda.CudaBackend.IsAvailable() ? TensorBackendKind.Cuda : TensorBackendKind.Cpu
            : backend;

    /// <summary>
    /// The runtime counts as disposed as soon as a stop is accepted, before the stop itself
    /// completes.
    /// </summary>
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed || _lifetime.StopAccepted, this);
}
