/*
 * An IFileOpenHandler is registered for a set of extensions, and the caller gets back an
 * IAsyncDisposable it owns. Handlers answer with a FileOpenOutcome, while FileOpenStatus lists
 * Opened, Unsupported and Failed.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

public enum FileOpenStatus { Opened, Unsupported, Failed }

public interface IFileOpenHandler
{
    ValueTask<FileOpenOutcome> OpenAsync(
        FileOpenTarget target,
        CancellationToken cancellationToken);
}

public interface IFileOpeners
{
    Task<IAsyncDisposable> RegisterAsync(
        IFileOpenHandler handler,
        IReadOnlySet<string> extensions,
        CancellationToken cancellationToken = default);
}
