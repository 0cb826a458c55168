/*
 * Keeps one Whisper ggml model resident for speech transcription, routing every state change
 * through a TensorModelLifetime that accepts transitions (Starting, Loading, Unloading, Stopping)
 * and raises EngineStatusChanged. LoadAsync checks the pack definition, backend and install status
 * before the lifetime runs LoadCoreAsync, which leases the pack, loads it through the injected
 * loader and stores model and lease in shared fields. Both transcription entry points enter an
 * execution scope from the lifetime and funnel into TranscribeCoreAsync, which normalizes PCM,
 * runs the model and attaches runtime metadata. UnloadAsync and StopAsync both free the model and
 * lease through ReleaseModelAsync, and once a stop is accepted the public methods throw
 * ObjectDisposedException.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Tensor.Common;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Taldenix.Inference.Tensor.STT.Whisper;

/// <summary>Resident Whisper ggml speech transcriber backed by managed Whisper.net P/Invoke. v11.x</summary>
public sealed class WhisperSpeechToTextInference :
    ITensorSpeechToTextInference
{
    private readonly ITensorModelPackManager _packs;
    private readonly IWhisperLoader _loader;
    /// <summary>
    /// The GPU index is passed unchanged to the loader; the constructor rejects negative values.
    /// </summary>
    private readonly TensorModelLifetime _lifetime; private readonly int _gpuDevice;
    /// <summary>
    /// Set together with _lease only after a successful load and cleared together on load failure
    /// or release; the transcription paths dereference both without null checks.
    /// </summary>
    private IWhisperModel? _model;
    private TensorModelPackLease? _lease;

    /// <summary>
    /// The public constructor supplies the default WhisperLoader, while the internal overload lets
    /// a different loader be injected.
    /// </summary>
    public WhisperSpeechToTextInference(ITensorModelPackManager packs, TensorBackendKind backend = TensorBackendKind.Auto, int gpuDevice = 0) : this(packs, new WhisperLoader(), backend, gpuDevice) { }
    internal WhisperSpeechToTextInference(ITensorModelPackManager packs, IWhisperLoader loader, TensorBackendKind backend = TensorBackendKind.Auto, int gpuDevice = 0)
    {
        ArgumentNullException.ThrowIfNull(packs);
        ArgumentNullException.ThrowIfNull(loader);
        ArgumentOutOfRangeException.ThrowIfNegative(gpuDevice);
        (_packs, _loader, RequestedBackend, _gpuDevice) = (packs, loader, backend, gpuDevice);
        _lifetime = new TensorModelLifetime(this);
    }

    public InferenceImplementationDescriptor Descriptor => WhisperSetup.Definition.Implementation;
    public event EventHandler<TensorEngineStatus>? EngineStatusChanged
    {
        add => _lifetime.EngineStatusChanged += value;
        remove => _lifetime.EngineStatusChanged -= value;
    }
    public Task<TensorModelObservation> GetObservationAsync(CancellationToken cancellationToken = default)
    { cancellationToken.ThrowIfCancellationRequested(); return Task.FromResult(_lifetime.Observation); }
    public TensorBackendKind RequestedBackend { get; }
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // After a stop has been accepted this returns a completed task with no transition;
        // otherwise it reports Running with no model or backend.
        return _lifetime.StopAccepted ? Task.CompletedTask : _lifetime.AcceptAsync(TensorEngineState.Starting, null, null, _ => Task.FromResult(new TensorEngineStatus(null, null, TensorEngineState.Running, DateTimeOffset.UtcNow)), cancellationToken);
    }

    public async Task<IReadOnlyList<SpeechModelInfo>> ListModelsAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        cancellationToken.ThrowIfCancellationRequested();
        // Only speech-to-text packs with the whisper-ggml runtime architecture are listed,
        // whatever their install state.
        return Array.AsReadOnly((await _packs.GetDefinitionsAsync(cancellationToken).ConfigureAwait(false)).Where(pack => pack.Capability == TensorCapability.SpeechToText && pack.RuntimeArchitecture == "whisper-ggml").Select(TensorSpeechModels.Info).ToArray());
    }
    public async Task<SpeechToTextCapabilities> GetCapabilitiesAsync(string? modelId = null, CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        cancellationToken.ThrowIfCancellationRequested();

        TensorModelKey? resident = _lifetime.Observation.Model; var loaded = _model;
        // Metadata from the loaded model is used only when both the observed key and the model
        // field are set, and the caller either names no model or names the resident one.
        if (resident is not null && loaded is not null && (modelId is null || resident.ModelId == modelId)) return loaded.Metadata.Capabilities;
        // Otherwise the pack is looked up by id; when nothing matches, info stays null and the
        // language-related fields below come out null.
        var info = (await _packs.GetDefinitionsAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(pack => pack.Key.ModelId == modelId && pack.RuntimeArchitecture == "whisper-ggml") is { } definition ? TensorSpeechModels.Info(definition) : null;
        // English-only packs report Unsupported for the third field and a language list of just
        // "en", whereas the numeric limits and the final support flag are the same for every
        // model.
        return new SpeechToTextCapabilities(info?.EnglishOnly, info?.SupportsTranslationToEnglish, info?.EnglishOnly is { } englishOnly ? (englishOnly ? InferenceSupport.Unsupported : InferenceSupport.Supported) : (InferenceSupport?)null, info?.EnglishOnly == true ? ["en"] : null, 8_000, 192_000, 8, InferenceSupport.Supported);
    }
    public async Task LoadAsync(TensorModelKey model, CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        ArgumentNullException.ThrowIfNull(model);
        TensorModelPackDefinition definition;
        // An unregistered key surfaces as ModelUnavailable, not as KeyNotFoundException.
        try { definition = await _packs.GetRequiredDefinitionAsync(model, cancellationToken).ConfigureAwait(false); }
        catch (KeyNotFoundException) { throw new InferenceException(InferenceFailureCode.ModelUnavailable, "The Whisper pack is not registered."); }
        // Guards against the manager answering with a definition for a different key.
        if (definition.Key != model) throw new InferenceException(InferenceFailureCode.ModelUnavailable, "The pack manager returned another model.");
        try { WhisperCompatibility.Validate(definition); } catch (ArgumentException) { throw new InferenceException(InferenceFailureCode.ModelUnavailable, "This is not a compatible Whisper pack."); }
        // Only Auto, Cpu and Cuda pass; any other requested backend fails before the pack is
        // touched.
        if (RequestedBackend is not (TensorBackendKind.Auto or TensorBackendKind.Cpu or TensorBackendKind.Cuda)) throw new InferenceException(InferenceFailureCode.BackendUnavailable, "This Whisper adapter supports CPU and GGML CUDA execution.");
        // Example: Auto with a pack listing only Cpu becomes Cpu; Auto with a pack listing Cuda
        // stays Auto and is left to the loader; an explicit Cpu or Cuda is kept.
        TensorBackendKind backend = RequestedBackend == TensorBackendKind.Auto && !definition.SupportedBackends.Contains(TensorBackendKind.Cuda) ? TensorBackendKind.Cpu : RequestedBackend;
        // Auto skips this check, so an explicit backend must appear in the pack's supported list.
        if (backend is not TensorBackendKind.Auto && !definition.SupportedBackends.Contains(backend)) throw new InferenceException(InferenceFailureCode.BackendUnavailable, "This Whisper pack does not support the selected backend.");
        var status = await _packs.GetStatusAsync(model, cancellationToken).ConfigureAwait(false);
        if (status.State != TensorModelPackState.Installed) throw new InferenceException(InferenceFailureCode.ModelUnavailable, "The Whisper pack must be installed and verified before Load.");
        // While Loading, an Auto backend is reported as null because the real backend is known
        // only after the loader returns.
        await _lifetime.AcceptAsync(TensorEngineState.Loading, model, backend is TensorBackendKind.Auto ? null : backend, token => LoadCoreAsync(definition, model, backend, token), cancellationToken).ConfigureAwait(false);
    }

    private async Task<TensorEngineStatus> LoadCoreAsync(TensorModelPackDefinition definition, TensorModelKey model, TensorBackendKind backend, CancellationToken cancellationToken)
    {
        // The load gate is held for the whole load and released when the method exits.
        using var _ = await _lifetime.EnterLoadAsync(cancellationToken).ConfigureAwait(false);
        TensorModelPackLease lease;
        try { lease = await _packs.AcquireAsync(model, cancellationToken).ConfigureAwait(false); } catch (TensorModelPackException) { throw new InferenceException(InferenceFailureCode.ModelUnavailable, "The Whisper pack must be installed and verified before Load."); }
        IWhisperModel? loaded = null;
        try
        {
            // An InvalidDataException thrown here is mapped to ModelCorrupt by the catch below.
            if (lease.Key != model) throw new InvalidDataException("The acquired Whisper pack identifies another model.");
            loaded = await _loader.LoadAsync(definition, lease, backend, _gpuDevice, cancellationToken).ConfigureAwait(false);
            // Cancellation after the loader returns still goes through the catch, so the new model
            // and lease are disposed and never stored.
            cancellationToken.ThrowIfCancellationRequested();
            (_model, _lease) = (loaded, lease);
            _lifetime.MarkLoaded(model, loaded.Backend, null);
            return new TensorEngineStatus(model, loaded.Backend, TensorEngineState.Ready, DateTimeOffset.UtcNow);
        }
        catch (Exception exception)
        {
            // The model is disposed before the lease that backs it, and both fields are cleared.
            if (loaded is not null) await loaded.DisposeAsync().ConfigureAwait(false);
            await lease.DisposeAsync().ConfigureAwait(false);
            (_model, _lease) = (null, null);
            // Cancellation, InferenceException and ObjectDisposedException pass through; anything
            // else is wrapped: OutOfMemoryException as CapacityExhausted, InvalidDataException or
            // WhisperModelLoadException as ModelCorrupt, others as BackendUnavailable.
            if (exception is OperationCanceledException or InferenceException or ObjectDisposedException) throw;
            throw new InferenceException(exception is OutOfMemoryException ? InferenceFailureCode.CapacityExhausted : exception is InvalidDataException or global::Whisper.net.WhisperModelLoadException ? InferenceFailureCode.ModelCorrupt : InferenceFailureCode.BackendUnavailable, "The Whisper model could not be loaded.", exception);
        }
    }

    public async Task<SpeechTranscriptionResult> TranscribeAsync(SpeechTranscriptionRequest request, CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Audio);
        // The execution scope's token, not the caller's, drives the transcription, and the scope
        // is disposed asynchronously when the method returns.
        await using var execution = await _lifetime.EnterExecutionAsync(false, cancellationToken).ConfigureAwait(false);
        // A null ModelId means the resident model; a non-null id must match the leased pack key.
        if (request.ModelId is not null && request.ModelId != _lease!.Key.ModelId) throw new InferenceException(InferenceFailureCode.ModelUnavailable, "The request does not identify the resident Whisper model.");
        // Missing options are replaced with a default instance.
        return await TranscribeCoreAsync(request.Audio, request.Options ?? new(), execution.CancellationToken).ConfigureAwait(false);
    }
    public async IAsyncEnumerable<SpeechWindowTranscription> TranscribeStreamAsync(IAsyncEnumerable<SpeechAudioWindow> windows, SpeechToTextOptions options, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ThrowIfStopped();
        ArgumentNullException.ThrowIfNull(windows);
        ArgumentNullException.ThrowIfNull(options);
        // One execution scope spans the whole enumeration, so every window runs inside it.
        await using var execution = await _lifetime.EnterExecutionAsync(false, cancellationToken).ConfigureAwait(false);
        // Its result is discarded here, and TranscribeCoreAsync resolves the language again for
        // each window.
        _model!.Metadata.Language(options);
        await foreach (var item in windows.WithCancellation(execution.CancellationToken).ConfigureAwait(false))
        {
            execution.CancellationToken.ThrowIfCancellationRequested();
            // A null window, a blank Id or missing audio fails the whole stream, not just that
            // window.
            if (item is null || string.IsNullOrWhiteSpace(item.Id) || item.Audio is null) throw new InferenceException(InferenceFailureCode.InvalidRequest, "Each audio window requires an identity and PCM audio.");
            // Windows are transcribed one at a time, and each result is tagged with its window Id.
            yield return new(item.Id, await TranscribeCoreAsync(item.Audio!, options, execution.CancellationToken).ConfigureAwait(false));
        }
    }
    private async Task<SpeechTranscriptionResult> TranscribeCoreAsync(SpeechAudio audio, SpeechToTextOptions options, CancellationToken token)
    {
        // Model and key are captured once, and the timestamp taken here measures Elapsed for
        // normalization plus inference.
        var model = _model!; var key = _lease!.Key; string? language = model.Metadata.Language(options); long started = Stopwatch.GetTimestamp();
        WhisperTranscript recognized;
        // Failures other than cancellation or InferenceException are wrapped: OutOfMemoryException
        // as CapacityExhausted, everything else as ExecutionFailed.
        try
        {
            var samples = WhisperPcm.Normalize(audio, token);
            // Empty audio skips the model and yields no segments and a null language, so the text
            // is empty.
            recognized = samples.Length == 0 ? new(Array.Empty<SpeechSegment>(), null) : await model.TranscribeAsync(samples, language, options.TranslateToEnglish, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not InferenceException) { throw new InferenceException(exception is OutOfMemoryException ? InferenceFailureCode.CapacityExhausted : InferenceFailureCode.ExecutionFailed, "Whisper could not transcribe the supplied audio.", exception); }
        // Segment texts are joined with spaces and trimmed only at the ends: " Hello" and " world"
        // give "Hello  world" with the inner double space kept. RuntimeVersion is null when the
        // assembly has no version.
        return new(string.Join(' ', recognized.Segments.Select(segment => segment.Text)).Trim(), recognized.Segments, recognized.Language, new() { ImplementationId = Descriptor.Id, ModelId = key.ModelId, ModelRevision = key.Revision, Runtime = "Whisper.net", RuntimeVersion = typeof(global::Whisper.net.WhisperFactory).Assembly.GetName().Version?.ToString(), Backend = model.Backend.ToString(), Elapsed = Stopwatch.GetElapsedTime(started) });
    }
    public Task UnloadAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfStopped(); var observation = _lifetime.Observation;
        // The current model and backend are reported while Unloading, then Unloaded with both
        // cleared; the transition is marked terminal.
        return _lifetime.AcceptAsync(TensorEngineState.Unloading, observation.Model, observation.Backend, async token => { await ReleaseModelAsync(token).ConfigureAwait(false); return new TensorEngineStatus(null, null, TensorEngineState.Unloaded, DateTimeOffset.UtcNow); }, cancellationToken, terminal: true);
    }

    private async Task ReleaseModelAsync(CancellationToken token)
    {
        // The unload gate may come back null, hence the conditional dispose in finally.
        var unloading = await _lifetime.EnterUnloadAsync(token).ConfigureAwait(false);
        try
        {
            // The model is disposed before its lease, and each field is cleared right after its
            // own dispose.
            if (_model is not null) await _model.DisposeAsync().ConfigureAwait(false);
            _model = null; if (_lease is not null) await _lease.DisposeAsync().ConfigureAwait(false); _lease = null;
            _lifetime.MarkUnloaded();
        }
        finally { unloading?.Dispose(); }
    }
    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        // A repeated stop returns immediately once one has been accepted.
        if (_lifetime.StopAccepted) return Task.CompletedTask;
        var observation = _lifetime.Observation;
        // After releasing the model, the lifetime itself is disposed before Stopped is reported.
        return _lifetime.AcceptAsync(TensorEngineState.Stopping, observation.Model, observation.Backend, async token => { await ReleaseModelAsync(token).ConfigureAwait(false); _lifetime.Dispose(); return new TensorEngineStatus(null, null, TensorEngineState.Stopped, DateTimeOffset.UtcNow); }, cancellationToken, terminal: true, finishStop: true);
    }
    /// <summary>
    /// Disposal requests a stop, then waits until the lifetime reports idle.
    /// </summary>
    public async ValueTask DisposeAsync() { await StopAsync().ConfigureAwait(false); await _lifetime.WhenIdleAsync().ConfigureAwait(false); }
    /// <summary>
    /// The check uses stop acceptance rather than completion, so calls made while a stop is still
    /// running already throw.
    /// </summary>
    private void ThrowIfStopped() => ObjectDisposedException.ThrowIf(_lifetime.StopAccepted, this);
}
