using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Search.Platform;

/// <summary>
/// A component that lists, downloads, and removes one managed text-recognition engine.
/// </summary>
public interface ITextRecognitionEngine : IProcessingEngine
{
    /// <summary>
    /// Lists the languages the installed data carries.
    /// </summary>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>The installed language names.</returns>
    Task<IReadOnlyList<string>> ListLanguagesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads text from one already-decoded image.
    /// </summary>
    /// <param name="image">The decoded image.</param>
    /// <param name="languages">The languages to try.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>The recognized text.</returns>
    Task<string> ReadTextAsync(RgbPixels image, IReadOnlyList<string> languages, CancellationToken cancellationToken = default);
}
