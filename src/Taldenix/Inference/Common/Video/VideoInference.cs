namespace Taldenix.Inference.Common.Video;

/// <summary>
/// Submits and retrieves long-running video-generation jobs. Request, progress, error, and
/// capability records have no endpoint-specific fields.
/// </summary>
public partial interface IVideoInference : IAsyncDisposable
{
    /// <summary>
    /// A null modelId asks about the default model.
    /// </summary>
    Task<VideoCapabilities> GetCapabilitiesAsync(
        string? modelId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a job handle straight away; poll GetAsync for its state rather than waiting for
    /// completion.
    /// </summary>
    Task<VideoJob> SubmitAsync(VideoRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Each call returns a new snapshot, and Expired and Failed are terminal like Completed.
    /// </summary>
    Task<VideoJobSnapshot> GetAsync(VideoJob job, CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    Task<Stream> DownloadAsync(VideoOutput output, CancellationToken cancellationToken = default);

    /// <summary>Lossless format-independent materialization; API conversion remains an application-owned export step.</summary>
    Task<Resources.InferenceResourceDescriptor> MaterializeAsync(
        VideoOutput output,
        CancellationToken cancellationToken = default);
}

public enum VideoJobState
{
    Pending,
    Completed,
    Expired,
    Failed,
}

public enum VideoOperation
{
    Generation,
    Edit,
    Extension,
}
