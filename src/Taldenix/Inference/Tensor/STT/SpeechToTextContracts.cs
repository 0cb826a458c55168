namespace Taldenix.Inference.Tensor.STT;

using System.Collections.Generic;
using Taldenix.Inference.Common;
using Taldenix.Inference.Tensor.Common;

/// <summary>
/// One independently decodable speech window. Cut viable windows at pauses or VAD
/// boundaries before calling the adapter; do not ask the model to chop at an arbitrary
/// token budget.
/// </summary>
public sealed record SpeechAudioWindow(
    string Id,
    SpeechAudio Audio);

/// <summary>
/// WindowId links this result back to the Id of the SpeechAudioWindow it was decoded from.
/// </summary>
public sealed record SpeechWindowTranscription(
    string WindowId,
    SpeechTranscriptionResult Transcription);

/// <summary>
/// Nullable support fields mean the engine does not report that feature, which differs from an
/// explicit value. Window streaming defaults to Supported when the caller omits it.
/// </summary>
public sealed record SpeechToTextCapabilities(
    bool? EnglishOnly,
    InferenceSupport? SupportsTranslationToEnglish,
    InferenceSupport? SupportsLanguageDetection,
    IReadOnlyList<string> Languages,
    int MinimumSampleRate,
    int MaximumSampleRate,
    int MaximumChannels,
    InferenceSupport SupportsWindowStreaming = InferenceSupport.Supported);

public sealed record SpeechModelInfo(
    TensorModelKey Key,
    string DisplayName,
    long DownloadBytes,
    bool? EnglishOnly,
    InferenceSupport? SupportsTranslationToEnglish);
