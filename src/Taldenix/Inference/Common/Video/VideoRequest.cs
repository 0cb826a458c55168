using Taldenix.Inference.Common.Media;

namespace Taldenix.Inference.Common.Video;

/// <summary>One video job to submit: the operation, the model and the prompt, with optional reference audio.</summary>
public sealed record VideoRequest(string ModelId, string Prompt, VideoOperation Operation = VideoOperation.Generation)
{
    public VideoReferenceAudio? Audio { get; init; }
}

/// <summary>Audio that a video request refers to.</summary>
public abstract record VideoReferenceAudio;
