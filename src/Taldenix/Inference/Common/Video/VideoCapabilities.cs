using System.Collections.Frozen;
using Taldenix.Inference.Common.Media;

namespace Taldenix.Inference.Common.Video;

/// <summary>
/// Explicit bounded attributes of a concrete video endpoint.
/// </summary>
public sealed record VideoCapabilities
{
    /// <summary>
    /// The admitted operation identities.
    /// </summary>
    public IReadOnlySet<VideoOperation> Operations
    {
        get;
        // The incoming set is copied into a frozen set, and each member is checked to be a defined
        // enum value, so later changes to the caller's set have no effect.
        init => field = VideoData.Set(value);
    } = FrozenSet<VideoOperation>.Empty;

    /// <summary>
    /// The media source kinds accepted by the endpoint.
    /// </summary>
    public IReadOnlySet<InferenceMediaSourceKind> SourceKinds
    {
        get;
        // The same validation and freezing applies here; a null set throws instead of being
        // stored.
        init => field = VideoData.Set(value);
    } = FrozenSet<InferenceMediaSourceKind>.Empty;

    /// <summary>
    /// The lower bound of generated-media duration, when not implicit.
    /// </summary>
    public TimeSpan? MinimumGenerationDuration { get; init; }

    /// <summary>
    /// The upper bound of generated-media duration, when not implicit.
    /// </summary>
    public TimeSpan? MaximumGenerationDuration { get; init; }

    /// <summary>
    /// The lower bound of extension duration, when the operation is admitted.
    /// </summary>
    public TimeSpan? MinimumExtensionDuration { get; init; }

    /// <summary>
    /// The upper bound of extension duration, when the operation is admitted.
    /// </summary>
    public TimeSpan? MaximumExtensionDuration { get; init; }

    /// <summary>
    /// The admitted generated resolutions as image heights in pixels.
    /// </summary>
    public IReadOnlyList<int>? ResolutionHeights
    {
        get;
        // Null stays null, meaning no declared list; otherwise the heights are snapshotted, so a
        // caller's list mutated later does not change the capabilities.
        init => field = value is null ? null : VideoData.Copy(value);
    }

    /// <summary>
    /// The maximum number of admitted keyframes.
    /// </summary>
    public int? MaximumKeyframes { get; init; }

    /// <summary>
    /// The maximum number of reference images.
    /// </summary>
    public int? MaximumReferenceImages { get; init; }

    /// <summary>
    /// The maximum number of reference audio tracks.
    /// </summary>
    public int? MaximumReferenceAudio { get; init; }

    /// <summary>
    /// Truth-valued progress support.
    /// </summary>
    public InferenceSupport SupportsProgress { get; init; }

    /// <summary>
    /// Truth-valued last-frame control support.
    /// </summary>
    public InferenceSupport SupportsLastFrame { get; init; }

    /// <summary>
    /// Truth-valued ordinary audio-track control support.
    /// </summary>
    public InferenceSupport SupportsAudioControl { get; init; }

    /// <summary>
    /// Truth-valued support for provider-listed voice identities.
    /// </summary>
    public InferenceSupport SupportsPresetVoiceReferences { get; init; }

    /// <summary>
    /// Truth-valued support for supplied audio references.
    /// </summary>
    public InferenceSupport SupportsSuppliedAudioReferences { get; init; }
}
