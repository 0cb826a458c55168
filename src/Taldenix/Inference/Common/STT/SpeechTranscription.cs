namespace Taldenix.Inference.Common.STT;

/// <summary>
/// A speech-to-text model connection. Bulk transcription and incremental sessions share one
/// descriptor, profile, measurement, and mutation vocabulary.
/// </summary>
public partial interface ISpeechTranscriptionClient : IDisposable, IAsyncDisposable
{
    /// <summary>Extensible capability descriptor; optional modes use InferenceSupport.Unknown.</summary>
    Task<SpeechTranscriptionCapabilities> GetCapabilitiesAsync(
        string? modelId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Bulk transcription of a single input; each call is separate from any stream session.
    /// </summary>
    Task<SpeechTranscriptionResult> TranscribeAsync(
        SpeechTranscriptionInput input,
        SpeechTranscriptionOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>Opens a session not bound to one audio input; it measures as not pending until it has audio.</summary>
    Task<ISpeechTranscriptionSession> OpenStreamAsync(
        SpeechStreamOptions options,
        Media.InferenceStreamLimits limits,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A convenience wrapper over OpenStreamAsync and AppendAudioAsync.
    /// Cancellation and enumerator disposal both dispose the session.
    /// </summary>
    IAsyncEnumerable<SpeechTranscriptEvent> TranscribeStreamAsync(
        IAsyncEnumerable<ReadOnlyMemory<byte>> audio,
        SpeechStreamOptions options,
        Media.InferenceStreamLimits limits,
        CancellationToken cancellationToken = default);
}

/// <summary>An incremental transcription session.</summary>
public partial interface ISpeechTranscriptionSession : IAsyncDisposable
{
    /// <summary>Transcript events from the session.</summary>
    IAsyncEnumerable<SpeechTranscriptEvent> Events { get; }

    /// <summary>
    /// Audio must use the encoding given in the session's stream options.
    /// </summary>
    Task AppendAudioAsync(
        ReadOnlyMemory<byte> audio,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A null channel finalizes all channels; a value finalizes only that channel.
    /// </summary>
    Task FinalizeAsync(
        int? channel = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Signals end of input; after this, no more audio is appended, and events drain to completion.
    /// </summary>
    Task CompleteAudioAsync(CancellationToken cancellationToken = default);
}

public enum SpeechAudioEncoding
{
    Pcm16LittleEndian,
    Mulaw,
    Alaw,
    Opus,
}
