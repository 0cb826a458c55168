using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Host.Core.Plugins.Dashboard;
using Taldenix.Agent.Plugin;
using static Taldenix.Agent.Common.UI.Controls.Forms;

namespace Taldenix.Agent.Host.Core.Plugins.Views.Dashboard;

/// <summary>One module in the grid: a click target that opens the versions + log
/// detail, the live status light, and that same light's hover popup.</summary>
public sealed class ModuleCard : UserControl
{
    private readonly Func<ModuleCardAction, Task> act;
    private readonly Border card;
    private readonly Button gear;
    private readonly Button light;
    private readonly TextBlock name, progress, version, origin, note;
    private Action? stopMotion;

    public ModuleCard(DashboardModule module, Func<ModuleCardAction, Task> act)
    {
        ArgumentNullException.ThrowIfNull(module);
        this.act = act;

        card = new Border { Focusable = true };
        card.Classes.Add("module-card");
        card.Tapped += (_, _) => Run(ModuleCardAction.OpenDetail);
        card.KeyDown += (_, args) =>
        {
            switch (args.Key)
            {
                case Key.Space or Key.Enter:
                    // Marked handled so Space or Enter is not processed again further up once the
                    // card has opened the detail.
                    args.Handled = true;
                    Run(ModuleCardAction.OpenDetail);
                    break;
            }
        };

        // Gear first, then the light.
        gear = new Button
        {
            Classes = { "ghost", "module-gear" },
            Content = new Icon { Source = AppIcons.Settings, Width = 14, Height = 14 },
        };
        gear.Click += (_, args) =>
        {
            // Marked handled so routed handlers further up do not also react to the gear click.
            args.Handled = true;
            Run(ModuleCardAction.OpenSettings);
        };

        light = new Button { Classes = { "status-light-button" } };
        light.Click += (_, args) =>
        {
            // Marked handled in the same way as the gear, so a light toggle stays its own action.
            args.Handled = true;
            Run(ModuleCardAction.ToggleLight);
        };

        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        controls.Classes.Add("module-card-controls");
        controls.Children.Add(gear);
        controls.Children.Add(light);

        name = Text(string.Empty, "module-name");
        progress = Text(string.Empty, "module-progress");
        version = Text(string.Empty, "module-version");
        origin = Text(string.Empty, "module-note");
        note = Text(string.Empty, "module-note");

        // Overlay, not a two-column slot: measuring the settings icon into a
        // fixed column compressed the card to nothing but that column.
        var stack = new Grid();
        stack.Children.Add(Stack(2, name, progress, version, origin, note));
        stack.Children.Add(controls);
        card.Child = stack;

        // A fixed slot so the per-tick light/progress change cannot resize the
        // tile and reflow the grid.
        var slot = new Border { Child = card };
        slot.Classes.Add("module-card-slot");
        Content = slot;

        // Scale and offset targets for the settle and shake motions.
        RenderTransform = new TransformGroup
        {
            Children = { new ScaleTransform(), new TranslateTransform() },
        };
        // This runs last because Update writes to every child control built above.
        Update(module);
    }

    /// <summary>Word for a module's light. The StatusLight control reads an
    /// extension's light by HOW it runs now (active / off); on the dashboard a
    /// module may have no extension at all, so it keeps its own, where "off" is
    /// a verdict the registry reached, distinct from "not working yet".</summary>
    public static string Describe(ModuleLight light) => light switch
    {
        ModuleLight.Active => "active",
        ModuleLight.Off => "off",
        ModuleLight.Failed => "failed",
        ModuleLight.Fallback => "running an earlier version",
        _ => "busy",
    };

    /// <summary>
    /// Safe to call repeatedly with new snapshots of the module. It reapplies every visible field
    /// and accessibility name from the given module.
    /// </summary>
    public void Update(DashboardModule current)
    {
        ArgumentNullException.ThrowIfNull(current);

        // A busy module is no drop target.
        ModuleSwapDrag.SetTarget((Control)Content!, current.Light == ModuleLight.Busy ? null : current.Id);

        // The card's state classes follow the light.
        foreach (var state in Enum.GetValues<StatusLightState>().Select(StatusLight.ClassOf))
        {
            // Exactly one state class ends up set: the one matching the current light. Every other
            // class from the StatusLightState enum is cleared.
            card.Classes.Set(state,
                state == StatusLight.ClassOf(DashboardModel.LightState(current.Light)));
        }

        string verdict = Describe(current.Light);
        AutomationProperties.SetName(card, current.Name + ": " + verdict + ". Open versions and log");

        // The gear is hidden when the module has no settings page. Its tip and name are still kept
        // up to date.
        gear.IsVisible = current.SettingsPage is not null;
        string gearTarget = current.Name + " settings";
        ToolTip.SetTip(gear, gearTarget);
        AutomationProperties.SetName(gear, gearTarget);

        // The card co-owns the light (its lit border is the stronger cue and
        // reads whenever work runs), so the button is only the per-module toggle.
        string toggle = !current.CanSwitch
            ? current.Name + " is a core module: " + verdict
            : current.Light switch
            {
                ModuleLight.Off => "Switch on " + current.Name,
                ModuleLight.Failed => current.Name + " failed. Open versions and log",
                _ => "Switch off " + current.Name + ": " + verdict,
            };

        // A new StatusLight is built only when the light state changes. When the state is
        // unchanged, the existing control is kept and only its tip and name are updated.
        if (light.Content is not StatusLight bar || bar.Light != DashboardModel.LightState(current.Light))
        {
            light.Content = new StatusLight(DashboardModel.LightState(current.Light), toggle, current.Id);
        }
        else
        {
            ToolTip.SetTip(bar, toggle);
            AutomationProperties.SetName(bar, toggle);
        }
        AutomationProperties.SetName(light, toggle);

        name.Text = current.Name;
        progress.Text = current.Progress;
        progress.IsVisible = current.Progress is not null;
        version.Text = current.Running is null
            ? null
            : "v" + current.Running.Version
              + (current.Runtime is { } runtime ? " · " + (runtime == ExtensionRuntimeKind.Csharp ? "C#" : "Python") : null);
        // The version line is shown only while there is no progress text, so the two never appear
        // together. Example: Running.Version 1.2 with a C# runtime reads "v1.2 · C#". Without a
        // runtime, it reads just "v1.2".
        version.IsVisible = current.Progress is null && current.Running is not null;
        origin.Text = current.Origin;
        origin.IsVisible = current.Origin is not null;
        note.Text = current.Note;
        note.IsVisible = current.Note is not null;
        // The failed and warning classes are mutually exclusive, so a note is styled as exactly
        // one of the two.
        note.Classes.Set("module-note-failed", current.Light == ModuleLight.Failed);
        note.Classes.Set("module-note-warning", current.Light != ModuleLight.Failed);
    }

    public void Play(string name)
    {
        // Cancels and disposes whatever motion is still running, so only the latest
        // CancellationTokenSource is ever held. Starting a new animation never leaves an older one
        // fighting over the same transforms.
        stopMotion?.Invoke();
        var motion = new CancellationTokenSource();
        stopMotion = () =>
        {
            motion.Cancel();
            motion.Dispose();
        };
        // Only the exact name "swap-settle" plays the settle. Every other name, including an
        // unknown one, plays the shake. The task is discarded, so the token is the only way to
        // stop it.
        _ = (name == "swap-settle" ? Settle() : Shake()).RunAsync(this, motion.Token);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Stopping here ends any running motion once the card leaves the tree. Clearing the field
        // keeps a later Play or detach from calling Cancel on an already disposed source, which
        // would throw ObjectDisposedException.
        stopMotion?.Invoke();
        stopMotion = null;
    }

    /// <summary>
    /// Fire-and-forget wrapper. Failures reach the UI through RunAsync and never escape the event
    /// handler.
    /// </summary>
    private void Run(ModuleCardAction action) => _ = RunAsync(action);

    private async Task RunAsync(ModuleCardAction action)
    {
        try
        {
            // A cancelled action ends silently. Any other exception is reported to the enclosing
            // UI region instead of being rethrown.
            await act(action);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            UiRegion.Report(this, error);
        }
    }

    /// <summary>A brief settle after a swap; any other motion plays the shake.</summary>
    private static Animation Settle() => new()
    {
        Duration = TimeSpan.FromSeconds(0.9),
        Easing = new SplineEasing(0.2, 0.8, 0.2, 1),
        Children =
        {
            new KeyFrame { Cue = new Cue(0d),    Setters = { new Setter(ScaleTransform.ScaleXProperty, 0.92), new Setter(ScaleTransform.ScaleYProperty, 0.92), new Setter(Visual.OpacityProperty, 0.2) } },
            new KeyFrame { Cue = new Cue(0.6d),  Setters = { new Setter(ScaleTransform.ScaleXProperty, 1.03), new Setter(ScaleTransform.ScaleYProperty, 1.03), new Setter(Visual.OpacityProperty, 1d) } },
            new KeyFrame { Cue = new Cue(1d),    Setters = { new Setter(ScaleTransform.ScaleXProperty, 1d), new Setter(ScaleTransform.ScaleYProperty, 1d), new Setter(Visual.OpacityProperty, 1d) } },
        },
    };

    /// <summary>
    /// Over 0.4 s the card moves to -4 px at 0.1 s, then to +4 px at 0.3 s, and returns to 0 at the
    /// end.
    /// </summary>
    private static Animation Shake() => new()
    {
        Duration = TimeSpan.FromSeconds(0.4),
        Children =
        {
            new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(TranslateTransform.XProperty, 0d) } },
            new KeyFrame { Cue = new Cue(0.25d), Setters = { new Setter(TranslateTransform.XProperty, -4d) } },
            new KeyFrame { Cue = new Cue(0.75d), Setters = { new Setter(TranslateTransform.XProperty, 4d) } },
            new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(TranslateTransform.XProperty, 0d) } },
        },
    };
}
