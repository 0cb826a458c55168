/*
 * Clipboard access is tied to an Avalonia Visual passed on every call. Copying text reports
 * success as a bool, while reads return plain text or a ClipboardPaste.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Taldenix.Agent.Plugin;

public interface IClipboardService
{
    Task<bool> CopyTextAsync(
        Visual source,
        string text,
        CancellationToken cancellationToken = default);

    Task<string> ReadTextAsync(Visual source, CancellationToken cancellationToken = default);

    Task<ClipboardPaste> ReadPasteAsync(
        Visual source,
        CancellationToken cancellationToken = default);
}
