using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.UI.Settings.Avalonia;

/// <summary>One expert-options model in full: its state badge, and everything the editor has to say about it, bundled so a window makes one call rather than nine.</summary>
public sealed class SetupInstallStatusCard : UserControl
{
    /// <summary>Creates the block for one model.</summary>
    /// <param name="status">The model and where it stands.</param>
    /// <param name="label">The accessible name of the block.</param>
    /// <param name="disabled">Whether every action waits.</param>
    /// <param name="run">What an action does when chosen.</param>
    /// <param name="reveal">Shows a folder in the file manager.</param>
    public SetupInstallStatusCard(SetupInstallStatus status, string label, bool disabled, Func<SetupActionDescriptor, Task> run, Func<string, Task> reveal)
    {
        ArgumentNullException.ThrowIfNull(status);
        // Checked now because `reveal` is only called from the Show button; otherwise a null would
        // surface on a click.
        ArgumentNullException.ThrowIfNull(reveal);

        StackPanel content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock { Text = status.Name, FontWeight = FontWeight.SemiBold });

        // One badge, naming the real state in its own word, beside what it says when it matters.
        switch (status.State)
        {
            case SetupInstallState.Installed:
                content.Children.Add(new SetupInstallChip(SetupInstallState.Installed, $"Installed in {status.Location}"));
                // One file reads "1 file"; zero and every other count read "N files".
                string files = status.FileCount == 1 ? "1 file" : $"{status.FileCount} files";

                // What is on disk, with a button that shows the model folder.
                WrapPanel detail = new WrapPanel { ItemSpacing = 12, LineSpacing = 6 };
                detail.Children.Add(Text($"Ready to load. {files}, {SetupByteSize.Format(status.Size)}, {status.License}.", "inference-install-card-detail"));
                // The folder is read from `status` when Show is clicked.
                Button show = InferenceSettingsEditor.Button("Show", "ghost", () => reveal(status.Location));
                AutomationProperties.SetName(show, "Show the model folder");
                detail.Children.Add(show);
                content.Children.Add(detail);
                break;
            case SetupInstallState.NotDownloaded:
                content.Children.Add(new SetupInstallChip(SetupInstallState.NotDownloaded, "Not downloaded"));
                content.Children.Add(Text($"This model is not in {status.Location}. The engine cannot load it until it is downloaded."));
                break;
            case SetupInstallState.NotSupported:
                content.Children.Add(new SetupInstallChip(SetupInstallState.NotSupported, "Not supported"));
                // A null reason still adds an empty line, so the card keeps the same rows.
                content.Children.Add(Text(status.UnsupportedReason ?? string.Empty));
                break;
            // Any state beyond the three above gets the Partial badge and the "Files missing"
            // wording, whatever its actual value.
            default:
                // Any other state: files of the model are missing.
                content.Children.Add(new SetupInstallChip(SetupInstallState.FilesMissing, "Files missing"));
                content.Children.Add(Text($"{status.MissingFile} is missing from the model store."));
                break;
        }

        // The actions onto their own row, so the title and the badge are not forced to share one with them.
        if (status.Actions.Count > 0)
        {
            WrapPanel actions = new WrapPanel { ItemSpacing = 12, LineSpacing = 8 };
            foreach (SetupActionDescriptor action in status.Actions)
            {
                Button button = InferenceSettingsEditor.Button(action.DisplayName, "outline", () => run(action));
                // A button is off when the whole card waits or the action itself is unavailable.
                button.IsEnabled = !disabled && action.IsEnabled;
                actions.Children.Add(button);

                // The reason appears only when the action itself is unavailable, not when only the
                // card is disabled.
                if (!action.IsEnabled && !string.IsNullOrWhiteSpace(action.UnavailableReason))
                {
                    actions.Children.Add(Text(action.UnavailableReason, "inference-install-card-detail"));
                }
            }

            content.Children.Add(actions);
        }

        // The frame carries the state's class as well as its own.
        Border frame = new Border { Child = content };
        frame.Classes.Add("inference-install-card");
        // Same mapping as the badge, so the frame and the badge always carry the same class.
        frame.Classes.Add(status.State == SetupInstallState.Installed ? "success" : status.State == SetupInstallState.NotDownloaded ? "warning" : "destructive");
        // This label names the whole card for assistive tools.
        AutomationProperties.SetName(frame, label);
        Content = frame;
    }

    /// <summary>A line of wrapping text.</summary>
    private static TextBlock Text(string text, string? kind = null)
    {
        TextBlock block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        // A null kind adds no class.
        if (kind is not null)
        {
            block.Classes.Add(kind);
        }

        return block;
    }
}
