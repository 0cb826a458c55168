/*
 * Passes requests from generic inference settings rows to the browser, folder-reveal and clipboard
 * services supplied by the host. Setup actions run through the settings manager, looked up by the
 * action's id. Authorization approves every request without checking the operation or its side
 * effects.
 */
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.UI.Settings;
using Taldenix.Inference.UI.Settings.Avalonia;
using Avalonia;

namespace Taldenix.Agent.Host.Inference.Settings;

/// <summary>Connects generic inference rows to presentation services supplied by the host.</summary>
internal sealed class SettingsInteractionHost : IAvaloniaSettingsInteractionHost, IInferenceSettingsInteractionHost
{
    readonly IExternalBrowser browser;
    readonly IFolderReveal reveal;
    readonly IClipboardService clipboard;

    public SettingsInteractionHost(IExternalBrowser browser, IFolderReveal reveal, IClipboardService clipboard)
    {
        this.browser = browser;
        this.reveal = reveal;
        this.clipboard = clipboard;
    }

    /// <summary>
    /// Returns true for every operation and side effect, so callers never see a refusal from this
    /// host.
    /// </summary>
    public ValueTask<bool> AuthorizeAsync(
        string? operation,
        SetupSideEffect sideEffects,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(true);

    public Task<SetupActionResult> ExecuteAsync(
        IInferenceSettingsManager manager,
        InferenceSettings settings,
        SetupActionDescriptor action,
        IProgress<SetupProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        // Only manager and action are null-checked here, because the action's Id is read before
        // the call.
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(action);
        return manager.RunAsync(settings, action.Id, progress, cancellationToken);
    }

    public async ValueTask OpenBrowserAsync(Uri uri, CancellationToken cancellationToken = default)
        => await browser.OpenAsync(uri, cancellationToken).ConfigureAwait(false);

    public Task RevealFolderAsync(string folder, CancellationToken cancellationToken)
        => reveal.RevealAsync(folder, cancellationToken);

    /// <summary>
    /// Copy feedback appears only when the copy reports success and the source is a Button; other
    /// visuals get no feedback.
    /// </summary>
    public async Task CopyToClipboardAsync(Visual source, string text)
    {
        if (await clipboard.CopyTextAsync(source, text))
        {
            if (source is Avalonia.Controls.Button button)
            {
                CopyFeedback.Show(button);
            }
        }
    }
}
