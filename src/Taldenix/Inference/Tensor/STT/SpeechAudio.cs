namespace Taldenix.Inference.Tensor.STT;

/// <summary>Interleaved float PCM: <see cref="Samples"/> holds whole frames of <see cref="Channels"/> samples each.</summary>
public sealed record SpeechAudio(ReadOnlyMemory<float> Samples, int SampleRate, int Channels = 1);

/// <summary>One recognized span of speech and its timing within the audio.</summary>
public sealed record SpeechSegment(string Text, TimeSpan Start, TimeSpan End);

/// <summary>A language code (null detects it) and whether to translate the speech into English.</summary>
public sealed record SpeechToTextOptions(string? Language = null, bool TranslateToEnglish = false);

/// <summary>One transcription: the audio, the model it is meant for (null for the resident one) and its options.</summary>
public sealed record SpeechTranscriptionRequest(SpeechAudio Audio, string? ModelId = null, SpeechToTextOptions? Options = null);
