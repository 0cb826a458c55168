using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common;

/// <summary>A task an inference implementation can perform.</summary>
public enum InferenceTask
{
    TextGeneration,
    ImageGeneration,
    SpeechSynthesis,
    AudioGeneration,
    SpeechTranscription,
    Decision,
    VideoGeneration,
    RealtimeVoice,
    Embedding,
}

/// <summary>A broad inference capability area.</summary>
public enum InferenceCapability
{
    Text,
    Image,
    Audio,
    Decision,
    Video,
    Embedding,
}

/// <summary>How an inference implementation is hosted.</summary>
public enum InferenceImplementationKind
{
    /// <summary>
    /// Connect and Tensor name how an implementation is hosted, reported through the implementation
    /// descriptor.
    /// </summary>
    Connect,
    Tensor,
}

/// <summary>Whether an optional feature is known to be supported.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<InferenceSupport>))]
public enum InferenceSupport
{
    /// <summary>
    /// Unknown is the default value, so a support field left unset reads as not known rather than
    /// unsupported.
    /// </summary>
    Unknown,
    Supported,
    Unsupported,
}
