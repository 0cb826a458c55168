/*
 * A factory creates an embedded browser from an owner id string. Callers drive it through async
 * navigate, click, type, scroll and key calls, read pages back as EmbeddedPage, and dispose it
 * asynchronously. IEmbeddedBrowserView adds an Avalonia Control exposed as View.
 */
using Avalonia.Controls;

namespace Taldenix.Agent.Plugin;

public enum EmbeddedBrowserState { Running, Stopped }

public interface IEmbeddedBrowser : IAsyncDisposable
{
    Uri Address { get; }
    EmbeddedBrowserState State { get; }
    event EventHandler? Changed;
    Task NavigateAsync(Uri address, CancellationToken cancellationToken = default);
    Task ClickAsync(double x, double y, CancellationToken cancellationToken = default);
    Task TypeAsync(string text, CancellationToken cancellationToken = default);
    Task ScrollAsync(double delta, CancellationToken cancellationToken = default);
    Task KeyAsync(string key, CancellationToken cancellationToken = default);
    Task<EmbeddedPage> ReadAsync(CancellationToken cancellationToken = default);
}

public interface IEmbeddedBrowserFactory
{
    IEmbeddedBrowser Create(string ownerId);
}

public interface IEmbeddedBrowserView : IEmbeddedBrowser
{
    Control View { get; }
}
