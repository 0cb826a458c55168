/*
 * Shows the confirmation dialog for removing a plugin source and turns the operator's answers into
 * a PluginRemovalDecision. When the source exists and is active or selected, a dropdown offers a
 * bundled default, disabling, or an alternative. The dropdown writes the choice into the shared
 * view state through views.Update, and the result is read back from views.State after
 * confirmation.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

public static class PluginRemovalDialog
{
    public static async Task<PluginRemovalDecision> AskAsync(
        ModalLayer layer, PluginManagementViews views,
        CandidateKey target, bool missing, bool isActive, bool isSelected, CandidateKey? bundledDefault,
        IReadOnlyList<CandidateKey> alternatives, string? dataRemovalPrompt)
    {
        // The choice goes to the view, not a local.
        void Choose(string value)
        {
            // A value that matches no alternative, such as Disable or Bundled, leaves the
            // replacement null.
            var chosen = alternatives.FirstOrDefault(candidate => ChoiceValue(candidate) == value);
            // Both fields are set together, so picking an alternative also clears the
            // bundled-default flag.
            views.Update(view => view with { RemovalReplacement = chosen, RemovalUsesBundledDefault = value == Bundled });
        }

        var isRunning = !missing && (isActive || isSelected);
        var body = Forms.Stack(8);
        if (isRunning)
        {
            var state = views.State;
            // The initial selection is Bundled only if a default exists and the flag is set;
            // otherwise a null replacement shows as Disable.
            var selected = bundledDefault is not null && state.RemovalUsesBundledDefault ? Bundled : ChoiceValue(state.RemovalReplacement);
            var choices = new List<(string, string)>();
            if (bundledDefault is not null)
                choices.Add((Bundled, $"Use bundled default {bundledDefault.Version}"));
            choices.Add((Disable, "Disable this plugin"));
            choices.AddRange(alternatives.Select(candidate => (ChoiceValue(candidate), $"Use {candidate.Version} from {candidate.SourceLocation}")));
            body.Children.Add(Forms.Text(isActive
                ? "This source is running. Choose what to run after it retires."
                : "This source is selected. Choose what replaces it."));
            body.Children.Add(Forms.Field("After removal", Forms.Select(choices, selected, Choose)));
        }

        CheckBox? dataBox = null;
        if (dataRemovalPrompt is not null && !missing)
        {
            dataBox = new CheckBox { Content = new TextBlock { Text = dataRemovalPrompt, TextWrapping = Avalonia.Media.TextWrapping.Wrap } };
            body.Children.Add(Forms.Text("This is the plugin's last installed version."));
            body.Children.Add(dataBox);
        }

        // The body is passed only when it holds a dropdown or checkbox; otherwise it is null.
        var (confirmed, _) = await ConfirmDialog.AskAsync(layer,
            missing ? "Remove from the list" : "Remove plugin source",
            missing ? $"Remove {target.PluginId} {target.Version} from the list? Its folder {target.SourceLocation} no longer exists, so nothing on disk changes." : $"Remove {target.PluginId} {target.Version} from {target.SourceLocation}?",
            body.Children.Count > 0 ? body : null,
            missing ? "Remove from the list" : "Remove source", destructive: true);
        if (!confirmed) return new(false, null);
        // A bundled-default flag in the view state counts only when the dropdown was shown and a
        // default exists.
        var useDefault = isRunning && bundledDefault is not null && views.State.RemovalUsesBundledDefault;
        return new(
            Confirmed: true,
            Replacement: isRunning && !useDefault ? views.State.RemovalReplacement : null,
            UseBundledDefault: useDefault,
            Forget: missing,
            DeleteData: dataBox?.IsChecked == true);
    }

    private const string Disable = "disable";
    private const string Bundled = "bundled-default";

    /// <summary>
    /// A null candidate maps to Disable, so a null replacement in the view state selects the
    /// disable option.
    /// </summary>
    private static string ChoiceValue(CandidateKey? candidate) => candidate is null ? Disable :
        candidate.Version + "\n" + candidate.SourceLocation;
}
