using System.Threading;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// Provides clipboard operations for plugin views using the current Avalonia platform clipboard.
/// </summary>
/// <remarks><para>
/// Copy requests raised by views bubble up to their top-level window, where this service writes
/// the text to the clipboard and confirms the result.
/// </para><para>
/// Every copy publishes a toast using its own reserved key rather than the shared notification
/// key, so a copy confirmation never overwrites an unrelated user notification.
/// </para></remarks>
public sealed class ClipboardService : IClipboardService
{
    /// <summary>The notification key used for copy confirmations only.</summary>
    public const string ToastKey = "clipboard.copy";
    private static readonly Lock Gate = new();
    private static ClipboardService? current;

    private readonly NotificationRouter notifications;

    /// <summary>Attaches the service to Avalonia's platform clipboard.</summary>
    public ClipboardService(NotificationRouter notifications)
    {
        ArgumentNullException.ThrowIfNull(notifications);
        this.notifications = notifications;

        // The static field and the one-time handler registration are updated under the lock, so
        // concurrent constructors register the handler only once.
        using (Gate.EnterScope())
        {
            // The class handler is registered once; only the latest instance serves it.
            if (current is null)
            {
                TextCopy.RequestedEvent.AddClassHandler<TopLevel>(Requested, RoutingStrategies.Bubble);
            }

            current = this;
        }
    }

    /// <summary>Writes text to the platform clipboard and publishes a confirmation toast.</summary>
    public async Task<bool> CopyTextAsync(
        Avalonia.Visual source, string text, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        // An empty text is ignored rather than erasing the user's clipboard.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // A cancelled wait stops this call, but the platform write may still finish.
        var copied = await TextCopy.WriteAsync(source, text).WaitAsync(cancellationToken);
        await notifications.NotifyAsync(copied
            ? new ToastNotification("Copied", string.Empty, ToastLevel.Success, ToastKey)
            : new ToastNotification(
                "Could not copy to the clipboard.", string.Empty, ToastLevel.Error, ToastKey), cancellationToken);
        return copied;
    }

    public async Task<string?> ReadTextAsync(Avalonia.Visual source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        var clipboard = TopLevel.GetTopLevel(source)?.Clipboard;
        return clipboard is null ? null : await clipboard.TryGetTextAsync().WaitAsync(cancellationToken);
    }

    public async Task<ClipboardPaste> ReadPasteAsync(
        Avalonia.Visual source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        var clipboard = TopLevel.GetTopLevel(source)?.Clipboard;
        if (clipboard is null)
        {
            return new ClipboardPaste.None();
        }

        // A copied file advertises its URL here and may also advertise its text or an icon.
        var files = await clipboard.TryGetFilesAsync().WaitAsync(cancellationToken);
        if (files is { Length: > 0 })
        {
            return new ClipboardPaste.Files(files);
        }

        var text = await clipboard.TryGetTextAsync().WaitAsync(cancellationToken);
        // Empty text falls through to the bitmap check.
        if (text is { Length: > 0 })
        {
            return new ClipboardPaste.Text(text);
        }

        var bitmap = await clipboard.TryGetBitmapAsync().WaitAsync(cancellationToken);
        return bitmap is null ? new ClipboardPaste.None() : new ClipboardPaste.Image(bitmap);
    }

    private static void Requested(TopLevel window, CopyRequestedEventArgs request)
    {
        var service = current;
        if (service is null)
        {
            return;
        }

        // The completion is handed back to the raiser, and marking the request handled stops it
        // bubbling further.
        request.Completion = service.CopyTextAsync(window, request.Text);
        request.Handled = true;
    }
}
