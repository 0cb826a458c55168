/*
 * Adapts models hosted in a separate engine process to the host's tensor inference interfaces for
 * text, decision, image and speech. Each instance gets engine start, loading and runs from
 * RemoteModelInstance. Loaded yields the engine for a model id. SendRunAsync sends a serialized
 * request, passes each event the engine writes to a callback and returns the result. EngineWire
 * converts requests, events, capabilities and results between the interface types and the wire.
 * Capabilities come from what the engine reported at initialization, through the shared Reported
 * check.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Inference.Engine.Library;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Decision;
using Taldenix.Inference.Common.Image;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Decision;
using Taldenix.Inference.Tensor.Image;
using Taldenix.Inference.Tensor.LLM;
using Taldenix.Inference.Tensor.STT;

namespace Taldenix.Agent.Host.Inference.Engine.Remote
{
    /// <summary>
    /// One text-generation model in an engine: <see cref="ITensorLlmInference"/> over the engine's
    /// runs. The engine streams its events during the run and answers with the completed result.
    /// </summary>
    internal sealed class RemoteLlmInstance(string id, TensorBackendKind backend, RemoteEngineStart start, InferenceImplementationDescriptor descriptor, TensorModelKey model)
        : RemoteModelInstance(id, backend, start), ITensorLlmInference
    {
        public InferenceImplementationDescriptor Descriptor => descriptor;

        public Task<LlmCapabilities> GetCapabilitiesAsync(string? modelId = null, CancellationToken cancellationToken = default)
            => Task.FromResult(EngineWire.ReadCapabilities(Reported(Loaded(modelId), Id)));

        /// <summary>The engine's one model: the configured one, with its capabilities once it is loaded.</summary>
        public Task<IReadOnlyList<LlmModelInfo>> ListModelsAsync(CancellationToken cancellationToken = default)
        {
            // Even with nothing loaded there is one entry for the configured model. Capabilities
            // are filled only when the loaded model is that model and the engine reported an
            // object, otherwise null; unlike Reported, a non-object report counts as none here.
            var loaded = LoadedModel is { } key && key.ModelId == model.ModelId && Engine is { } engine
                && engine.Initialized.Capabilities is { ValueKind: JsonValueKind.Object } declared
                ? EngineWire.ReadCapabilities(declared)
                : null;
            return Task.FromResult<IReadOnlyList<LlmModelInfo>>([new LlmModelInfo(model.ModelId, model.ModelId, null, loaded)]);
        }

        public Task<IReadOnlyList<LlmModelInfo>> RefreshModelsAsync(CancellationToken cancellationToken = default)
            => ListModelsAsync(cancellationToken);

        public async IAsyncEnumerable<LlmStreamEvent> StreamAsync(LlmInferenceRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            // As an async iterator, the null check and Loaded run only when enumeration starts,
            // not when StreamAsync is called.
            var engine = Loaded(request.ModelId);
            // Unbounded, so the engine's event callback never waits on a slow consumer; events
            // queue in memory until read.
            var events = Channel.CreateUnbounded<LlmStreamEvent>(new UnboundedChannelOptions { SingleReader = true });
            async Task RunAsync()
            {
                try
                {
                    var result = await SendRunAsync(engine, EngineWire.WriteRequest(request), (written, token) =>
                    {
                        // An event kind the wire does not know is skipped, as the engine skips those it cannot write.
                        if (EngineWire.TryReadEvent(written, out var item, out _)) events.Writer.TryWrite(item);
                        return ValueTask.CompletedTask;
                    }, cancellationToken).ConfigureAwait(false);
                    // The completed result is always the last event, written after every streamed
                    // event and just before the channel closes.
                    events.Writer.TryWrite(new LlmCompletionEvent(EngineWire.ReadResult(result)));
                    events.Writer.TryComplete();
                }
                catch (Exception error)
                {
                    // A failed or canceled run closes the channel with its exception, so the loop
                    // below yields what was queued and then rethrows it.
                    events.Writer.TryComplete(error);
                }
            }

            var run = RunAsync();
            // The read ignores cancellation because the token already goes to the run, whose
            // ending closes the channel. The run is awaited last and never faults, since RunAsync
            // catches everything.
            await foreach (var item in events.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
                yield return item;
            await run.ConfigureAwait(false);
        }

        /// <summary>The capabilities the engine reported for its model; a run before any is reported is refused.</summary>
        internal static JsonElement Reported(RemoteTensorEngine engine, string id)
            => engine.Initialized.Capabilities is { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) } declared
                ? declared
                : throw new InferenceException(InferenceFailureCode.UnsupportedFeature, $"Engine '{id}' reported no capabilities for its model.");
    }

    /// <summary>One decision model in an engine: <see cref="ITensorDecisionInference"/> over the engine's runs.</summary>
    internal sealed class RemoteDecisionInstance(string id, TensorBackendKind backend, RemoteEngineStart start, InferenceImplementationDescriptor descriptor)
        : RemoteModelInstance(id, backend, start), ITensorDecisionInference
    {
        public InferenceImplementationDescriptor Descriptor => descriptor;

        public Task<DecisionCapabilities> GetCapabilitiesAsync(string? modelId = null, CancellationToken cancellationToken = default)
            => Task.FromResult(EngineWire.ReadDecisionCapabilities(RemoteLlmInstance.Reported(Loaded(modelId), Id)));

        public async Task<DecisionInferenceResult> DecideAsync(DecisionInferenceRequest request, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            // Events during a decision run are ignored; only the response is read.
            var response = await SendRunAsync(Loaded(request.ModelId), EngineWire.WriteRequest(request), static (_, _) => ValueTask.CompletedTask, cancellationToken).ConfigureAwait(false);
            return EngineWire.ReadDecisionResult(response);
        }

        /// <summary>The engine protocol has a decide run and no measure run, so measuring answers unsupported.</summary>
        public Task<DecisionInputMeasurement> MeasureAsync(DecisionInferenceRequest request, CancellationToken cancellationToken = default)
            => throw new InferenceException(InferenceFailureCode.UnsupportedFeature, $"Engine '{Id}' cannot measure decision input over its process.");
    }

    /// <summary>One image model in an engine: <see cref="ITensorImageInference"/> over the engine's runs, progress included.</summary>
    internal sealed class RemoteImageInstance(string id, TensorBackendKind backend, RemoteEngineStart start, InferenceImplementationDescriptor descriptor)
        : RemoteModelInstance(id, backend, start), ITensorImageInference
    {
        public InferenceImplementationDescriptor Descriptor => descriptor;

        public Task<ImageCapabilities> GetCapabilitiesAsync(string? modelId = null, CancellationToken cancellationToken = default)
            => Task.FromResult(EngineWire.ReadImageCapabilities(RemoteLlmInstance.Reported(Loaded(modelId), Id)));

        public Task<ImageGenerationResult> GenerateAsync(ImageGenerationRequest request, IProgress<ImageGenerationProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            // The request is checked before the engine is looked up, and since the method is not
            // async, a bad request or missing engine throws at the call.
            EngineWire.CheckRequest(request);
            var engine = Loaded(request.ModelId);
            return SendRunAsync(engine, EngineWire.WriteRequest(request), (written, token) =>
            {
                // Events that do not parse as progress are skipped, and with no progress sink
                // nothing is reported; the result reader also gets the frames the run returned.
                if (EngineWire.TryReadImageProgress(written, out var report, out _)) progress?.Report(report);
                return ValueTask.CompletedTask;
            }, (result, frames) => EngineWire.ReadImageResult(result, frames), cancellationToken);
        }
    }

    /// <summary>
    /// One speech model in an engine. The engine protocol carries no speech runs yet, so the
    /// engine loads and unloads and every transcription answers unsupported.
    /// </summary>
    internal sealed class RemoteSpeechInstance(string id, TensorBackendKind backend, RemoteEngineStart start, InferenceImplementationDescriptor descriptor)
        : RemoteModelInstance(id, backend, start), ITensorSpeechToTextInference
    {
        public InferenceImplementationDescriptor Descriptor => descriptor;

        public Task<SpeechToTextCapabilities> GetCapabilitiesAsync(string? modelId = null, CancellationToken cancellationToken = default)
            => throw Unsupported();

        /// <summary>
        /// Listing does not throw; it reports no models.
        /// </summary>
        public Task<IReadOnlyList<SpeechModelInfo>> ListModelsAsync(CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<SpeechModelInfo>>([]);

        public Task<SpeechTranscriptionResult> TranscribeAsync(SpeechTranscriptionRequest request, CancellationToken cancellationToken = default)
            => throw Unsupported();

        public IAsyncEnumerable<SpeechWindowTranscription> TranscribeStreamAsync(IAsyncEnumerable<SpeechAudioWindow> windows, SpeechToTextOptions options, CancellationToken cancellationToken = default)
            => throw Unsupported();

        private InferenceException Unsupported()
            => new(InferenceFailureCode.UnsupportedFeature, $"Engine '{Id}' runs speech models, but the engine protocol carries no speech runs.");
    }
}
