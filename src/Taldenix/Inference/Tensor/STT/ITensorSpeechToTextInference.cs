using Taldenix.Inference.Common;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.STT;
/// <summary>
/// Shared lifecycle plus mode-specific speech transcription operations. Audio is supplied by the caller;
/// this contract does not include microphone, endpointing, VAD, or CLI concerns.
/// </summary>
public interface ITensorSpeechToTextInference : ITensorModelInstance
{
    /// <summary>
    /// Identifies this implementation to callers.
    /// </summary>
    InferenceImplementationDescriptor Descriptor { get; }

    /// <summary>
    /// With a null model id, capabilities are reported for the implementation rather than for one
    /// model.
    /// </summary>
    Task<SpeechToTextCapabilities> GetCapabilitiesAsync(
        string? modelId = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SpeechModelInfo>> ListModelsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Transcribes one complete request without any context from previous calls.
    /// </summary>
    Task<SpeechTranscriptionResult> TranscribeAsync(
        SpeechTranscriptionRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Continues the previous bounded chunk context and returns only non-overlapping owned output.
    /// A new model/language/options transcript context starts at the first window.
    /// </summary>
    IAsyncEnumerable<SpeechWindowTranscription> TranscribeStreamAsync(
        IAsyncEnumerable<SpeechAudioWindow> windows,
        SpeechToTextOptions options,
        CancellationToken cancellationToken = default);
}
