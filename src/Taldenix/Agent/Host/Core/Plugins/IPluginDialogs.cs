using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Presents in-document dialogs on behalf of plugins.
/// </summary>
internal interface IPluginDialogs
{
    /// <summary>
    /// Shows a sheet dialog.
    /// </summary>
    ValueTask<ISheet> ShowSheetAsync(
        IPrompts prompts,
        SheetRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Shows a confirmation dialog.
    /// </summary>
    Task<bool> ConfirmAsync(
        IPrompts prompts,
        ConfirmationRequest request,
        CancellationToken cancellationToken);
}
