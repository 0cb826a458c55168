using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// Text a control asks its host to put on the clipboard. The handler marks the event
/// handled and sets <see cref="Completion"/> to the result of its write.
/// </summary>
public sealed class CopyRequestedEventArgs(string text) : RoutedEventArgs(TextCopy.RequestedEvent)
{
    /// <summary>
    /// The text is never null or empty when the event is raised through RequestAsync.
    /// </summary>
    public string Text { get; } = text;
    public Task<bool>? Completion { get; set; }
}

/// <summary>
/// Controls raise <see cref="RequestedEvent"/> so that a host performs the clipboard
/// write; <see cref="WriteAsync"/> writes to the clipboard directly, reporting failure
/// instead of throwing.
/// </summary>
public static class TextCopy
{
    public static readonly RoutedEvent<CopyRequestedEventArgs> RequestedEvent =
        RoutedEvent.Register<Control, CopyRequestedEventArgs>("CopyRequested", RoutingStrategies.Bubble);

    public static Task<bool> RequestAsync(Control source, string text)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Empty text raises no event and reports false.
        if (string.IsNullOrEmpty(text)) return Task.FromResult(false);
        var args = new CopyRequestedEventArgs(text);
        source.RaiseEvent(args);
        // An unhandled event, or a handler that sets no Completion, reports false, so a caller can
        // tell when nothing wrote to the clipboard.
        return args.Handled ? args.Completion ?? Task.FromResult(false) : Task.FromResult(false);
    }

    public static async Task<bool> WriteAsync(Visual source, string text)
    {
        ArgumentNullException.ThrowIfNull(source);
        try
        {
            // A visual outside any window, or a window without a clipboard, reports false instead
            // of throwing.
            if (TopLevel.GetTopLevel(source)?.Clipboard is not { } clipboard) return false;
            await clipboard.SetTextAsync(text);
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }
}
