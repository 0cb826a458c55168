/*
 * Builds the checkbox, number and secret editors and routes their edits into the shared apply
 * path. Checkbox and number edits go straight through the field's SetValue into ApplyAsync. The
 * secret editor keeps typed text in the shared input state and applies it only when Replace secret
 * is pressed.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Inference.Common.Setup;
using System;

namespace Taldenix.Inference.UI.Settings.Avalonia;

public sealed partial class SetupFieldInput
{
    private void HandleBoolean(object? sender, global::Avalonia.Interactivity.RoutedEventArgs args)
    {
        // An indeterminate checkbox (IsChecked null) is applied as false.
        if (!syncing && field is SetupBooleanField typed) _ = ApplyAsync(typed.SetValue(boolean!.IsChecked == true));
    }

    private SetupNumberInput<long> Integer(SetupIntegerField whole)
    {
        integer = new SetupNumberInput<long>(whole.Description.DisplayName, whole.Minimum, whole.Maximum, 1, whole.Description.IsRequired);
        // The field type is checked again on each edit because Update can swap in a different
        // field.
        integer.Edited += (_, edit) => { if (field is SetupIntegerField typed) _ = SetNumberAsync(typed, edit); };
        return integer;
    }

    private SetupNumberInput<decimal> Decimal(SetupDecimalField fraction)
    {
        number = new SetupNumberInput<decimal>(fraction.Description.DisplayName, fraction.Minimum, fraction.Maximum, fraction.Step, fraction.Description.IsRequired);
        number.Edited += (_, edit) => { if (field is SetupDecimalField typed) _ = SetNumberAsync(typed, edit); };
        return number;
    }

    private StackPanel Secret()
    {
        var panel = new StackPanel { Spacing = 6 };
        secretState = Text(string.Empty);
        panel.Children.Add(secretState);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        actions.Classes.Add("inference-settings-secret-actions");
        actions.Children.Add(InferenceSettingsEditor.Button("Keep", "ghost", () => SetSecretAsync(SetupSecretEdit.Keep)));
        actions.Children.Add(InferenceSettingsEditor.Button("Clear", "ghost", () => SetSecretAsync(SetupSecretEdit.Clear)));
        panel.Children.Add(actions);
        secret = new TextBox { PasswordChar = '•', PlaceholderText = "New secret" };
        AutomationProperties.SetName(secret, field.Description.DisplayName);
        // Typing only stores the text and marks it pending; the field itself is unchanged, but the
        // editor is told with an Applied result. For a required field, Replace stays disabled
        // while the text is empty.
        secret.TextChanged += (_, _) => {
            if (syncing || (secret.Text ?? string.Empty) == Input.Secret) return;
            Input.Secret = secret.Text ?? string.Empty; Input.Pending = Input.Secret.Length > 0; Input.Issues = [];
            replace!.IsEnabled = !Unavailable && (!field.Description.IsRequired || Input.Secret.Length > 0);
            edited(new SetupEditResult(SetupEditState.Applied, []));
        };
        panel.Children.Add(secret);
        replace = InferenceSettingsEditor.Button("Replace secret", "outline", ReplaceSecretAsync);
        replace.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(replace);
        return panel;
    }
}
