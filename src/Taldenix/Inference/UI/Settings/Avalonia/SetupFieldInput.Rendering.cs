/*
 * Render copies the current field, Value and availability into whichever controls the constructor
 * built, under the syncing flag so their change handlers ignore these writes, then shows the first
 * error. RenderGroup rebuilds a repeatable group's rows on each render. It reuses child inputs by
 * a row and field id key and releases those whose rows have gone.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taldenix.Inference.UI.Settings.Avalonia;

public sealed partial class SetupFieldInput
{
    private void Render()
    {
        var unavailable = Unavailable;
        // syncing is reset in finally, so a throwing render can't leave every change handler
        // muted.
        syncing = true;
        try {
            switch (field) {
                case SetupRepeatableGroupField group: RenderGroup(group, unavailable); break;
                case SetupBooleanField typed: boolean!.IsChecked = typed.Value; boolean.IsEnabled = !unavailable; break;
                case SetupIntegerField: integer!.Show(Value, unavailable, FieldError is not null); break;
                case SetupDecimalField: number!.Show(Value, unavailable, FieldError is not null); break;
                case SetupChoiceField typed: RenderChoice(typed, unavailable); break;
                case SetupSecretField typed:
                    // A pending Replace takes precedence, then a pending Clear, and only then is
                    // the saved state described.
                    secretState!.Text = typed.Change == SetupSecretEditKind.Replace ? "The secret will be replaced when settings are saved." : typed.Change == SetupSecretEditKind.Clear ? "The saved secret will be cleared when settings are saved." : typed.HasValue ? "A secret is saved." : "No secret is saved.";
                    if (secret!.Text != Input.Secret) secret.Text = Input.Secret;
                    secret.IsEnabled = !unavailable; replace!.IsEnabled = !unavailable && (!typed.Description.IsRequired || Input.Secret.Length > 0);
                    // Enables the Keep and Clear buttons by finding them in the nested StackPanels
                    // of the panel built by Secret, so that layout must keep this shape.
                    foreach (var button in ((StackPanel)secret.Parent!).Children.OfType<StackPanel>().SelectMany(panel => panel.Children.OfType<Button>())) button.IsEnabled = !unavailable;
                    break;
                // Browse is also disabled while a path pick is running.
                default: if (text is not null) { if (text.Text != Value) text.Text = Value; text.IsEnabled = !unavailable; } if (browse is not null) browse.IsEnabled = !unavailable && !picking; break;
            }
        } finally { syncing = false; }
        error.Text = FieldError ?? string.Empty;
        error.IsVisible = FieldError is not null;
    }

    private void RenderGroup(SetupRepeatableGroupField group, bool unavailable)
    {
        // Content is the group's StackPanel; it is cleared and filled again from the current rows.
        var panel = (StackPanel)Content!; panel.Children.Clear();
        panel.Children.Add(Text(group.Description.DisplayName, "label"));
        var live = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in group.Rows) {
            var wrap = new WrapPanel { ItemSpacing = 14, LineSpacing = 14 };
            wrap.Classes.Add("inference-settings-row");
            foreach (var item in row.Fields.Where(item => item.Description.IsVisible)) {
                // Keys such as "r1/host" are unique per row and field, so a field keeps its input
                // while its row exists.
                var key = row.Id + "/" + item.Description.Id;
                live.Add(key);
                if (!children.TryGetValue(key, out var input)) children[key] = input = new SetupFieldInput(item, settings, manager, host, inputs, edited);
                (input.Parent as Panel)?.Children.Remove(input);
                // Each child gets this input's edit version, issues and disabled flag.
                input.MinWidth = 224; input.Update(item, editVersion, issues, disabled);
                wrap.Children.Add(input);
            }
            // Copying the id lets each Remove button remove its own row.
            var id = row.Id;
            var remove = InferenceSettingsEditor.Button("Remove row", "ghost", () => ApplyAsync(group.Remove(id)));
            remove.IsEnabled = !unavailable; remove.VerticalAlignment = VerticalAlignment.Bottom;
            wrap.Children.Add(remove); panel.Children.Add(wrap);
        }
        // ToArray is needed because removing entries while enumerating Keys would throw.
        foreach (var key in children.Keys.Where(key => !live.Contains(key)).ToArray()) { children[key].Release(); children.Remove(key); }
        var add = InferenceSettingsEditor.Button("Add row", "outline", () => ApplyAsync(group.Add()));
        add.IsEnabled = !unavailable; add.HorizontalAlignment = HorizontalAlignment.Left; panel.Children.Add(add);
    }
}
