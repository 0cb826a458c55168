/*
 * Builds the viewer parts for one plugin context: a document loader, viewer state built on it, a
 * browser model and two viewer add-ons. The loader and the state share one preferences object read
 * from settings. OpenInvocationAsync applies a panel's open arguments to the state once per
 * invocation id and shows a toast when the open fails.
 */
using System.Collections.ObjectModel;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Plugins.Shared;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Pdf;
using Taldenix.FileViewer.Contracts;
using Taldenix.FileViewer.Source;

namespace Taldenix.Agent.Plugins.FileViewer;

public sealed class FileViewerRuntime : IAsyncDisposable
{
    public FileViewerRuntime(PluginContext context, IPdfEngine pdf)
    {
        ViewerPreferences preferences = new(context.Settings);
        notifications = context.Notifications;
        Loader = new(context.Files, preferences, pdf, context.Sessions);
        State = new(Loader, preferences, context.Lifetime);
        Browser = new(context.Files);
        Viewers = new ReadOnlyCollection<IFileViewerAddon>(
        [
            new PreviewAddon(context, State),
            new SourceAddon()
        ]);
    }

    public DocumentLoader Loader { get; }
    public FileViewerState State { get; }
    public BrowserModel Browser { get; }
    public IReadOnlyList<IFileViewerAddon> Viewers { get; }

    internal async Task OpenInvocationAsync(FileOpenArguments arguments, CancellationToken cancellationToken)
    {
        // The lock makes check-and-record atomic, so two concurrent calls with the same invocation
        // id open only once; the id is recorded before opening, so a failed open is not retried
        // for that id.
        lock (gate)
        {
            if (arguments.Invocation == appliedInvocation)
            {
                return;
            }
            appliedInvocation = arguments.Invocation;
        }
        ConversationFileOrigin origin = new(arguments.ProjectId, new ConversationOwner(arguments.Owner));
        FileOpenRequest request = new(origin, arguments.Path);
        OpenResult result = await State.OpenAsync(request, cancellationToken).ConfigureAwait(false);
        if (!result.Opened)
        {
            // Passes CancellationToken.None so the caller's token cannot cancel the toast; the
            // fallback text covers a missing diagnostic.
            await notifications.NotifyAsync(new ToastNotification("Files", result.Diagnostic ?? "File unavailable."), CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Disposes the state before the browser; the loader and the add-ons are not disposed here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await State.DisposeAsync();
        await Browser.DisposeAsync();
    }

    private readonly INotifier notifications;
    private Guid appliedInvocation;
    private readonly object gate = new();
}
