using Avalonia.Controls;

namespace Taldenix.Inference.UI.Settings.Avalonia;

/// <summary>The settings editor; its shared parts, the buttons and tag chips of its field inputs and cards, are static.</summary>
public sealed class InferenceSettingsEditor : UserControl
{
    /// <summary>A button of the given variant class that runs <paramref name="click"/>; it stays
    /// disabled while the action runs, so a second click does not start it twice.</summary>
    public static Button Button(string label, string variant, Func<Task> click)
    {
        var button = new Button { Content = label };
        button.Classes.Add(variant);
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await click(); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>A small tag beside a choice.</summary>
    public static ContentControl Chip(string text)
    {
        var chip = new ContentControl { Content = new TextBlock { Text = text } };
        chip.Classes.Add("inference-settings-chip");
        return chip;
    }
}
