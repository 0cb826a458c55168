
namespace Taldenix.Search.Platform;

/// <summary>
/// Reads source files without parsing their content.
/// </summary>
public interface ISourceFileSystem
{
    /// <summary>Reports whether a locator currently names a file, directory, or symlink.</summary>
    /// <param name="locator">The value recorded for the entry.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>The path probe; Unavailable when the locator cannot be resolved.</returns>
    Task<PathProbe> ProbeAsync(string locator, CancellationToken cancellationToken = default);

    /// <summary>Lists the entries directly inside a directory.</summary>
    /// <param name="directory">The directory locator.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>The recorded entries and whether enumeration was complete.</returns>
    Task<DirectoryInventory> ListAsync(string directory, CancellationToken cancellationToken = default);

    /// <summary>Opens a recorded entry for streamed reading.</summary>
    /// <param name="locator">The value recorded for the entry.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>A readable stream of the entry's content.</returns>
    Task<Stream> OpenReadAsync(string locator, CancellationToken cancellationToken = default);

    /// <summary>Names an entry by its locator relative to a root.</summary>
    /// <param name="root">The root the entry lives under.</param>
    /// <param name="locator">The value recorded for the entry.</param>
    /// <returns>The entry name relative to the root.</returns>
    string RelativeName(string root, string locator);

    /// <summary>Reports whether a locator names an entry inside the given root.</summary>
    /// <param name="root">The root.</param>
    /// <param name="locator">The candidate locator.</param>
    /// <returns>True when the locator is inside the root.</returns>
    bool Contains(string root, string locator);

    /// <summary>Starts native change hints for the given roots.</summary>
    /// <param name="targets">The roots to hint about.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>The native watch.</returns>
    Task<ISourceWatch> WatchAsync(IReadOnlyList<WatchTarget> targets, CancellationToken cancellationToken = default);

    /// <summary>
    /// Allows one file to execute.
    /// </summary>
    /// <param name="locator">The entry to allow.</param>
    void AllowExecution(string locator);
}

/// <summary>
/// An active native watch; disposing it stops hinting.
/// </summary>
public interface ISourceWatch : IAsyncDisposable
{
    /// <summary>Reads native change hints as an asynchronous stream.</summary>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>The asynchronous stream of hints.</returns>
    IAsyncEnumerable<SourceHint> ReadAsync(CancellationToken cancellationToken = default);
}
