using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Mounts the core Markdown surface through the same read-only presenter used by
/// Plugin Manager markdown panels.
/// </summary>
public interface IMarkdownSurfacePresenter
{
    /// <summary>
    /// Indicates whether Avalonia is running and ready to mutate the UI tree.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Creates a read-only Markdown view with host-owned accessible-document behavior.
    /// The caller owns its disposal and root placement.
    /// </summary>
    IMarkdownView Create();

    /// <summary>
    /// Subscribes on the UI thread; later callbacks run on the next UI operation.
    /// Dispose the returned registration to unsubscribe.
    /// </summary>
    ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default);
}
