
namespace Taldenix.Search.Platform;

/// <summary>
/// Recognizes and extracts one document format.
/// </summary>
public interface IDocumentFormat
{
    /// <summary>Reports whether this format claims a media type.</summary>
    /// <param name="mediaType">The type/subtype.</param>
    /// <returns>True when this format handles the media type.</returns>
    bool Reads(string mediaType);

    /// <summary>Extracts the text a format can read.</summary>
    /// <param name="input">The recognized file's stream.</param>
    /// <param name="mediaType">The recognized media type.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>The extracted text.</returns>
    Task<ExtractedText> ExtractAsync(Stream input, string mediaType, CancellationToken cancellationToken = default);
}
