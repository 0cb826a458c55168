namespace Taldenix.Agent.Plugins.Git;

using Avalonia.Automation;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;

/// <summary>
/// Asks for a new branch's name, and whether to check it out, in the host's confirmation dialog; a confirmed name
/// is created from the given start through the state, which reports the outcome on the panel.
/// </summary>
internal sealed class BranchCreateEditor(GitWorkspaceState state, IPluginUi ui)
{
    public async Task ShowAsync(string repository, string startRef)
    {
        var name = new TextBox { Watermark = "Branch name" };
        AutomationProperties.SetName(name, "Branch name");
        name.AttachedToVisualTree += (_, _) => name.Focus();
        var checkout = new CheckBox { Content = "Check out the new branch", IsChecked = true };
        var body = new StackPanel { Spacing = 8, Children = { name, checkout } };
        try
        {
            if (!await ui.ConfirmAsync(new ConfirmationRequest("New branch", "From " + GitNames.Branch(startRef), "Create", false, body)).ConfigureAwait(true)
                || string.IsNullOrWhiteSpace(name.Text))
            {
                return;
            }
        }
        catch (Exception failure) when (failure is InvalidOperationException or NotSupportedException)
        {
            return;
        }
        await state.CreateBranchAsync(repository, name.Text.Trim(), startRef, checkout.IsChecked == true, CancellationToken.None).ConfigureAwait(true);
    }
}
