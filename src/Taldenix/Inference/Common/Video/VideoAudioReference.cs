using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Media;

namespace Taldenix.Inference.Common.Video;

/// <summary>
/// Video input leased to a provider for this request. Reference resources cannot
/// be published by a video provider or retained on the generated video.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record VideoAudioReference : VideoReferenceAudio
{
    /// <summary>
    /// The constructor repeats the init accessor's check, because an explicit constructor assigns
    /// through the property and a missing source must fail here as well as on later "with" copies.
    /// </summary>
    public VideoAudioReference(InferenceMediaSource Source)
    {
        this.Source = VideoData.Required(Source);
    }

    /// <summary>
    /// Supplies the complete audio reference source through the standard video
    /// reference abstraction.
    /// </summary>
    [JsonRequired]
    public InferenceMediaSource Source { get; init => field = VideoData.Required(value); }

    /// <summary>
    /// The text form names no source, so logging a reference never writes its contents.
    /// </summary>
    public override string ToString() => "VideoAudioReference { <reference> }";

    public void Deconstruct(out InferenceMediaSource Source)
    {
        Source = this.Source;
    }
}
