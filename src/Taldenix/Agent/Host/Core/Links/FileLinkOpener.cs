/*
 * Opens a clicked file target through one registered file opener and reports the result as a
 * status. The saved settings choice is read only when more than one opener is registered. When
 * that choice matches no registration, the first registration is used. The user gets toasts when
 * no opener exists, when the choice is missing or invalid, and when opening fails.
 */
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Links;

/// <summary>Routes clicked paths to the one plugin allowed to open files.</summary>
/// <remarks>The opener chosen in settings handles file links; without a valid
/// choice the first registered opener does.</remarks>
public sealed class FileLinkOpener(
    FileOpenerRegistry openers, CoreSettings settings, INotifier notifier)
{
    /// <summary>Opens one explicit file target.</summary>
    public async Task<FileOpenStatus> OpenAsync(
        FileOpenTarget target, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        IReadOnlyList<FileOpenerRegistry.Registration> registered = openers.Snapshot();
        if (registered.Count == 0)
        {
            await NotifyAsync(
                "No file opener", "No installed plugin opens file links.",
                ToastLevel.Warning, cancellationToken).ConfigureAwait(false);
            return FileOpenStatus.Failed;
        }
        // With a single opener the setting is never read, so chosen stays null and registered[0]
        // is used without a hint.
        string? chosen = registered.Count > 1 ?
            await settings.ReadFileOpenerAsync(cancellationToken).ConfigureAwait(false) : null;
        // A null or unmatched choice falls back to the first registration; with openers A and B
        // and a saved choice "C", A opens the link and the hint names B.
        FileOpenerRegistry.Registration opener = registered.FirstOrDefault(item =>
            item.Description.PluginId == chosen) ?? registered[0];
        // This hint is repeated on every open until the saved choice names a registered opener.
        if (registered.Count > 1 && opener.Description.PluginId != chosen)
        {
            string others = string.Join(", ", registered
                .Where(item => item != opener).Select(item => item.Description.DisplayName));
            await NotifyAsync("Several file openers",
                opener.Description.DisplayName + " opens this link. " + others +
                " can open file links too. Choose one in Settings, Plugins, Open file links with.",
                ToastLevel.Info, cancellationToken).ConfigureAwait(false);
        }
        FileOpenOutcome result = await opener.OpenAsync(target, cancellationToken).ConfigureAwait(false);
        switch (result.Status)
        {
            case FileOpenStatus.Opened:
                return FileOpenStatus.Opened;
            // An opener declining the file is logged only; no toast is shown.
            case FileOpenStatus.Unsupported:
                Log.Information("{Opener} does not show the clicked file",
                    opener.Description.DisplayName);
                return FileOpenStatus.Unsupported;
            // Any other status returns Failed with an error toast, preferring the opener's
            // diagnostic and otherwise naming the opener and the target path.
            default:
                await NotifyAsync("File not opened", string.IsNullOrEmpty(result.Diagnostic) ?
                    opener.Description.DisplayName + " did not open " + target.Path + "." :
                    result.Diagnostic, ToastLevel.Error, cancellationToken).ConfigureAwait(false);
                return FileOpenStatus.Failed;
        }
    }

    private Task<NotificationResult> NotifyAsync(
        string title, string body, ToastLevel level, CancellationToken cancellationToken)
        => notifier.NotifyAsync(new ToastNotification(title, body, level), cancellationToken);
}
