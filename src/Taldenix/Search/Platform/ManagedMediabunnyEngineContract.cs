using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Inference.Common.Media;

namespace Taldenix.Search.Platform;

/// <summary>
/// A component that lists, downloads, and removes one managed processing engine.
/// </summary>
public interface IProcessingEngine : IAsyncDisposable
{
    /// <summary>
    /// Reads whether the engine and its resolvable files are ready.
    /// </summary>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>Whether the engine and its resolvable files are ready.</returns>
    Task<EngineInstallation> ReadInstallationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Installs one engine.
    /// </summary>
    /// <param name="progress">Reports installation progress.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>A task that completes when the engine and its files are installed.</returns>
    Task InstallAsync(IProgress<EngineInstallProgress> progress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes one installed engine and its files.
    /// </summary>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>A task that completes when the engine is removed.</returns>
    Task RemoveAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Decodes media through a managed processing engine.
/// </summary>
public interface IMediaDecodingEngine : IProcessingEngine
{
    /// <summary>
    /// Streams still images out of a decodable stream as uncompressed frames.
    /// </summary>
    /// <param name="input">The media stream.</param>
    /// <param name="mediaType">The recognized media type.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>Uncompressed frames, one at a time.</returns>
    IAsyncEnumerable<VisualFrame> DecodeImagesAsync(Stream input, string mediaType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads one image's pixels.
    /// </summary>
    /// <param name="image">The image source.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>The pixels of the image.</returns>
    Task<RgbPixels> ReadPixelsAsync(BinaryMediaSource image, CancellationToken cancellationToken = default);
}
