using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Media;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Icons;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// Copy has to read as having happened. Swaps the button over for a while after, then puts back
/// exactly what was there before.
/// </summary>
public static class CopyFeedback
{
    private static readonly Geometry CodeBlockCheck = Geometry.Parse("F1 M24,24z M0,0z M20,6L9,17L4,12");

    /// <summary>
    /// Keyed weakly by button so a pending swap does not keep a discarded button alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Button, Pending> Shown = [];

    public static TimeSpan Duration { get; } = TimeSpan.FromSeconds(2);

    /// <summary>Feedback for a copy that already happened -- <see cref="CopyAsync"/> is the path for a copy that might not have.</summary>
    public static void Show(Button button)
    {
        ArgumentNullException.ThrowIfNull(button);

        // A repeat click while feedback shows does not swap again, which would store "Copied" as
        // the original to put back.
        if (!Shown.TryGetValue(button, out Pending? pending))
        {
            pending = new Pending(button);
            Shown.Add(button, pending);
            pending.Swap();
        }

        // Each click cancels the old timer and starts a full Duration again, so feedback lasts two
        // seconds from the last copy.
        pending.Restore?.Dispose();
        pending.Restore = DispatcherTimer.RunOnce(() =>
        {
            pending.Undo();
            // The entry is dropped so the next copy reads the restored content afresh.
            Shown.Remove(button);
        }, Duration);
    }

    /// <summary>Copies and shows the button finished, touching neither until the clipboard has taken the text (<see cref="TextCopy.RequestAsync"/>).</summary>
    public static async Task CopyAsync(Button button, string? text)
    {
        ArgumentNullException.ThrowIfNull(button);

        if (await TextCopy.RequestAsync(button, text))
            Show(button);
    }

    private sealed class Pending
    {
        private readonly string? name;
        private Button button;
        private Icon? icon;
        private IconSource iconSource;
        private string? label;
        private Path? glyph;

        public Pending(Button button)
        {
            this.button = button;
            // The accessible name is read before Swap overwrites it with "Copied".
            name = AutomationProperties.GetName(button);
        }

        public IDisposable? Restore { get; set; }

        public void Swap()
        {
            // An icon gets a check as its source and the original source back afterwards; a text
            // label becomes "Copied"; the code-block button wraps its glyph Path in a Viewbox, whose
            // data is replaced by a check and later cleared.
            switch (button.Content)
            {
                case Icon current:
                    icon = current;
                    iconSource = current.Source;
                    current.Source = AppIcons.Check;
                    break;

                case string text:
                    label = text;
                    button.Content = "Copied";
                    break;

                // Content of any other shape is left as is; only the accessible name changes.
                case Viewbox { Child: Path path }:
                    glyph = path;
                    path.SetValue(Path.DataProperty, CodeBlockCheck);
                    break;
            }

            AutomationProperties.SetName(button, "Copied");
        }

        public void Undo()
        {
            if (icon is not null)
                icon.Source = iconSource;

            if (label is not null)
                button.Content = label;

            // The glyph button gets "Copy" rather than its saved name; other buttons get back
            // their own name, or none if they had none.
            if (glyph is not null)
            {
                glyph.ClearValue(Path.DataProperty);
                AutomationProperties.SetName(button, "Copy");
            }
            else if (name is null)
                button.ClearValue(AutomationProperties.NameProperty);
            else
                AutomationProperties.SetName(button, name);
        }
    }
}
