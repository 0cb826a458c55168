/*
 * Wraps the default selection service so that a copy also reaches the common text-copy seam. The
 * inner service copies first, then the clipboard text is read back and passed to TextCopy with the
 * owning control. Paste and clear go to the inner service unchanged.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using TeltaLia.Avalonia.Controls;
using TeltaLia.Avalonia.Rendering;
using TeltaLia.Avalonia.Services;
using TeltaLia.Terminal.Services;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Common.UI.Terminal;

/// <summary>
/// Selection service that publishes copies through the common text-copy seam. Terminal keeps
/// ownership of selection state and pointer handling.
/// </summary>
internal sealed class RoutedTerminalSelection(Control owner) : ITerminalSelectionService
{
    private readonly DefaultTerminalSelectionService inner = new();

    public async Task CopySelectionAsync(
        Control control,
        ITerminalSessionService sessionService,
        TerminalScreen screen,
        SkiaTerminalRenderer renderer)
    {
        // Controls that are not a TerminalControl, and terminals with no selection, return here
        // before anything is copied.
        if (control is not TerminalControl { HasSelection: true })
        {
            return;
        }

        await inner.CopySelectionAsync(control, sessionService, screen, renderer);
        var clipboard = TopLevel.GetTopLevel(control)?.Clipboard;
        // Without a top level or clipboard, the inner service's copy is left as the only result.
        if (clipboard is null)
        {
            return;
        }

        // The text is read back from the clipboard the inner copy just wrote, so a null or empty
        // result skips the seam.
        var text = await clipboard.TryGetTextAsync();
        if (!string.IsNullOrEmpty(text))
        {
            await TextCopy.RequestAsync(owner, text);
        }
    }

    public Task PasteAsync(Control control, Action<string> sendInput) =>
        inner.PasteAsync(control, sendInput);

    public Task PasteAsync(Control control, Action<string> sendInput, TerminalPasteRequest request) =>
        inner.PasteAsync(control, sendInput, request);

    public void ClearSelection(
        TerminalScreen screen,
        SkiaTerminalRenderer renderer,
        TerminalPresenter presenter) =>
        inner.ClearSelection(screen, renderer, presenter);
}
