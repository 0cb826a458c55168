/*
 * Extends the general settings interaction host with one Avalonia-only operation, an awaitable
 * copy of text to the clipboard tied to a visual.
 */
using System.Threading.Tasks;

using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml;


namespace Taldenix.Inference.UI.Settings.Avalonia;

/// <summary>
/// Avalonia-specific host contract.
/// </summary>
public interface IAvaloniaSettingsInteractionHost : IInferenceSettingsInteractionHost
{
    /// <summary>
    /// Callers pass the visual that started the copy along with the text.
    /// </summary>
    Task CopyToClipboardAsync(Visual source, string text);
}
