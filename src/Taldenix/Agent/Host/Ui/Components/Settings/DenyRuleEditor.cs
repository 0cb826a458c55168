using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>
/// Asks for one blocked action: what kind of action, and the optional pattern it must match. The
/// kinds are the ones <see cref="PermissionRulesPage.Description"/> words.
/// </summary>
internal static class DenyRuleEditor
{
    private static readonly (string Label, ToolEffect? Effect)[] Effects =
        [("Any action", null), ("Read files", ToolEffect.Read), ("Change files", ToolEffect.Write), ("Run commands", ToolEffect.Executes)];

    /// <summary>The edited rule, or null when the user cancelled.</summary>
    internal static async Task<DenyRule?> AskAsync(ModalLayer layer, DenyRule? original)
    {
        var effect = new ComboBox { ItemsSource = Effects.Select(item => item.Label).ToArray() };
        effect.SelectedIndex = Math.Max(0, Array.FindIndex(Effects, item => item.Effect == original?.Effect));
        var match = new TextBox { Text = original?.Match, PlaceholderText = "Matching path or command (optional)" };
        var (confirmed, _) = await ConfirmDialog.AskAsync(layer, original is null ? "Block an action" : "Change the blocked action",
            "Agents are refused this action in every session.", Forms.Stack(8, Forms.Field("Action", effect), Forms.Field("Matching", match)),
            confirmation: "Save", destructive: false);
        return confirmed
            ? new DenyRule(Effects[Math.Max(0, effect.SelectedIndex)].Effect, string.IsNullOrWhiteSpace(match.Text) ? null : match.Text.Trim())
            : null;
    }
}
