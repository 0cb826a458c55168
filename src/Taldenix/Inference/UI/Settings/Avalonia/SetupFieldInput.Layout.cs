using Avalonia;
using Avalonia.Controls;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.UI.Settings.Avalonia;

/// <summary>A host that can ask the user for a file or folder; a text field that names a path gets a
/// Browse button only when its host is one.</summary>
public interface IInferenceSettingsPathPicker
{
    /// <summary>The chosen path, or null when the user cancelled.</summary>
    Task<string?> PickPathAsync(Visual source, SetupPathSelectionKind kind, string title, CancellationToken cancellationToken = default);
}

public sealed partial class SetupFieldInput
{
    /// <summary>The field's control by its kind: a repeatable group is its own panel of rows (built
    /// by Render); every other field gets its label, its input, its help and its error line.</summary>
    private Control Build()
    {
        if (field is SetupRepeatableGroupField) return new StackPanel { Spacing = 10 };
        Control input;
        switch (field)
        {
            case SetupBooleanField:
                boolean = new CheckBox { Content = field.Description.DisplayName };
                boolean.IsCheckedChanged += HandleBoolean;
                input = boolean;
                break;
            case SetupIntegerField whole: input = Integer(whole); break;
            case SetupDecimalField fraction: input = Decimal(fraction); break;
            case SetupChoiceField choice: input = Choice(choice); break;
            case SetupSecretField: input = Secret(); break;
            case SetupTextField path: input = TextBoxInput(path.PathSelection is not null, sensitiveInput, null); break;
            default: input = TextBoxInput(false, sensitiveInput, null); break;
        }
        body.Content = input;
        var panel = new StackPanel { Spacing = 4 };
        if (field is not SetupBooleanField) panel.Children.Add(Text(field.Description.DisplayName, "label"));
        panel.Children.Add(body);
        if (field.Description.HelpText is { Length: > 0 } help) panel.Children.Add(Text(help, "inference-settings-help"));
        panel.Children.Add(error);
        return panel;
    }

    /// <summary>Asks the host for the path a text field names and applies it as a typed edit.</summary>
    private async Task PickPathAsync()
    {
        if (host is not IInferenceSettingsPathPicker picker || field is not SetupTextField typed) return;
        picking = true;
        Render();
        try
        {
            var path = await picker.PickPathAsync(this, typed.PathSelection ?? SetupPathSelectionKind.File, typed.Description.DisplayName, lifetime.Token);
            if (path is not null && !disposed) await SetTextAsync(typed, path);
        }
        finally
        {
            picking = false;
            if (!disposed) Render();
        }
    }
}
