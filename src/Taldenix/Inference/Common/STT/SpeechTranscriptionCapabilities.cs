using System.Collections.Frozen;

namespace Taldenix.Inference.Common.STT;

/// <summary>
/// Public capabilities advertised by an STT engine.
/// </summary>
public sealed record SpeechTranscriptionCapabilities
{
    /// <summary>
    /// The init accessor rejects null, so this property is never null once the record is
    /// constructed.
    /// </summary>
    public SpeechTranscriptionModeCapabilities Transcription
    {
        get => field;
        init => field = SpeechData.Required(value);
    }

    /// <summary>
    /// Like Transcription, this rejects null on init and defaults to a fresh mode with all flags at
    /// their defaults.
    /// </summary>
    public SpeechTranscriptionModeCapabilities Streaming
    {
        get => field;
        init => field = SpeechData.Required(value);
    }

    /// <summary>
    /// Creates no available modes and conservative support flags.
    /// </summary>
    public SpeechTranscriptionCapabilities()
    {
        // Both modes get a default instance so callers can read flags without null checks.
        Transcription = new SpeechTranscriptionModeCapabilities();
        Streaming = new SpeechTranscriptionModeCapabilities();
    }
}

/// <summary>
/// Capabilities for documents or a streaming session.
/// </summary>
public sealed record SpeechTranscriptionModeCapabilities
{
    /// <summary>
    /// Indicates whether this mode can currently accept work.
    /// </summary>
    public bool Available { get; init; }

    /// <summary>
    /// Input source kinds accepted by this mode. Transcription uses <c>Content</c> or
    /// <c>Read</c>. Streaming uses <c>Push</c>.
    /// </summary>
    public IReadOnlySet<Media.InferenceMediaSourceKind> InputKinds
    {
        get => field;
        // Input sets are validated and frozen on init, so a caller's mutable set cannot change the
        // capabilities afterwards.
        init => field = SpeechData.Set(value);
    } = FrozenSet<Media.InferenceMediaSourceKind>.Empty;

    /// <summary>
    /// Accepted input encodings.
    /// </summary>
    public IReadOnlySet<SpeechAudioEncoding> Encodings
    {
        get => field;
        init => field = SpeechData.Set(value);
    } = FrozenSet<SpeechAudioEncoding>.Empty;

    /// <summary>
    /// Exact sample rates accepted. Null or empty means any rate.
    /// </summary>
    public IReadOnlyList<int>? SampleRates
    {
        get => field;
        // The list is copied into a read-only wrapper, so later edits to the caller's list are not
        // seen here.
        init => field = SpeechData.CopyOptional(value);
    }

    /// <summary>
    /// Exact BCP-47 languages accepted. Null or empty means any language.
    /// </summary>
    public IReadOnlyList<string>? Languages
    {
        get => field;
        init => field = SpeechData.CopyOptional(value);
    }

    /// <summary>
    /// Maximum accepted channel count. Null means any count.
    /// </summary>
    public int? MaximumChannels { get; init; }

    /// <summary>
    /// Protocol-neutral request support.
    /// </summary>
    public InferenceSupport SupportsLanguage { get; init; }

    /// <summary>
    /// Each remaining support flag keeps the default InferenceSupport value unless it is set on
    /// init.
    /// </summary>
    public InferenceSupport SupportsMultichannel { get; init; }

    public InferenceSupport SupportsDiarization { get; init; }

    public InferenceSupport SupportsKeyTerms { get; init; }

    public InferenceSupport SupportsFillerWords { get; init; }

    public InferenceSupport SupportsVadThreshold { get; init; }

    public InferenceSupport SupportsTextNormalization { get; init; }

    public InferenceSupport SupportsInterimResults { get; init; }

    public InferenceSupport SupportsEndpointing { get; init; }

    public InferenceSupport SupportsSmartTurn { get; init; }

    public InferenceSupport SupportsFinalize { get; init; }
}
