using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Plugins.Dashboard;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins.Views.Dashboard;

/// <summary>The alternate-version stack on a pipeline module.</summary>
/// <remarks>
/// <para>Lists every version of the module as a stacked layer, each with the lifecycle chip its
/// <see cref="DashboardAlternate.Verb"/> names. While the pointer rests over the stack the chips
/// spread apart on one property, the per-layer <see cref="Layoutable.Margin"/>, which Avalonia
/// animates because each layer declares it a transition, so the spread is a 200 ms ease.</para>
/// <para>Render code lives in the code-behind: spread is calmness, not a hover effect, so no chip
/// animates on its own and none scales.</para>
/// </remarks>
public sealed class AlternateVersions : UserControl
{
    /// <summary>
    /// These are per-layer vertical steps. With three layers the tops sit at 0, 24 and 48 when
    /// packed and at 0, 34 and 68 when fanned.
    /// </summary>
    private const double Gap = 24;
    private const double FannedGap = 34;

    private readonly Func<SwapRequest, Task> swap;
    private readonly KeyedViews<CandidateKey, DashboardAlternate, Border> layers;
    private DashboardModule module;
    private readonly Grid stack = new Grid();
    /// <summary>
    /// This remembers the last step so that a repaint keeps the fan open while the pointer is still
    /// over the stack.
    /// </summary>
    private double gap = Gap;

    /// <summary>Builds a stack for one pipeline module.</summary>
    /// <param name="module">The model and its alternates.</param>
    /// <param name="swap">Swaps the chosen version; invoked when a point-and-swap chip is clicked.</param>
    public AlternateVersions(DashboardModule module, Func<SwapRequest, Task> swap)
    {
        this.module = module;
        this.swap = swap;
        // Layers are keyed by candidate, so a version that stays across refreshes keeps its Border
        // and its margin transition.
        this.layers = new KeyedViews<CandidateKey, DashboardAlternate, Border>(
            alternate => alternate.Candidate, this.Layer, (layer, alternate) =>
            {
                layer.Child = Row(alternate);
                layer.Classes.Set("version-failed", alternate.FailedLastStart);
            });
        this.stack.Classes.Add("version-stack");
        this.stack.PointerEntered += (_, _) => Spread(FannedGap);
        this.stack.PointerExited += (_, _) => Spread(Gap);
        this.Content = this.stack;
        this.Show(module);
    }

    /// <summary>Shows one module's current version and alternates.</summary>
    /// <param name="current">The model, with its fresh alternates.</param>
    /// <exception cref="ArgumentNullException"><paramref name="current"/> is <see langword="null"/>.</exception>
    public void Show(DashboardModule current)
    {
        ArgumentNullException.ThrowIfNull(current);
        // A change of busy state rebuilds every row, since the swap chips follow it.
        var pinned = current.Light == ModuleLight.Busy != (this.module.Light == ModuleLight.Busy);
        this.module = current;
        // The list is reversed so that Alternates[0], the entry Row treats as current, lands last:
        // it takes the highest ZIndex and the front class.
        var displayed = current.Alternates.Reverse().ToArray();
        this.layers.Apply(this.stack.Children, displayed);
        var busy = current.Light == ModuleLight.Busy;
        for (var index = 0; index < displayed.Length; index++)
        {
            var layer = this.layers.Find(displayed[index].Candidate);
            var front = index == displayed.Length - 1;
            // The later entries draw over the earlier ones, so the preview row reads as a stack.
            layer.ZIndex = index + 1;
            // A row is rebuilt only when its front status flips or the busy state changed.
            // Otherwise the chip built for it is kept.
            if (layer.Classes.Contains("version-front") != front || pinned)
            {
                layer.Child = Row(displayed[index]);
            }
            layer.Classes.Set("version-front", front);
            // While the module is busy no layer offers a drag source, matching the disabled swap
            // buttons.
            ModuleSwapDrag.SetSource(
                layer,
                busy ? null : new ModuleSwapSource(SwapTokens.TokenOf(current, displayed[index]), current.Id));
        }
        // Margins are restated for the new layer count at the remembered gap, so added or removed
        // layers settle into place.
        this.Spread(this.gap);
    }

    /// <summary>Builds a stacked layer: the chip row with one spread animation.</summary>
    /// <param name="alternate">The version the layer draws.</param>
    private Border Layer(DashboardAlternate alternate)
    {
        var layer = new Border { Child = Row(alternate), VerticalAlignment = VerticalAlignment.Top };
        layer.Classes.Add("version-layer");
        layer.Classes.Set("version-failed", alternate.FailedLastStart);
        // Only Margin is declared as a transition, so Spread's margin changes ease over 0.2 s and
        // nothing else animates.
        layer.Transitions = new Transitions { new ThicknessTransition { Property = Layoutable.MarginProperty, Duration = TimeSpan.FromSeconds(0.2) } };
        return layer;
    }

    /// <summary>Builds one version's chip row, its verb, and its note.</summary>
    /// <param name="alternate">The version the row draws.</param>
    private StackPanel Row(DashboardAlternate alternate)
    {
        // Captures the module as it is when the row is built. The button's swap request uses this
        // snapshot's id and group until the row is rebuilt.
        var module = this.module;
        var busy = module.Light == ModuleLight.Busy;
        var shown = module.Alternates.ToArray();
        // The first alternate in model order is the current one. It is the only row that can show
        // the failure note.
        var current = shown.Length > 0 && shown[0].Candidate == alternate.Candidate;
        var verb = alternate.Verb;
        var toggle = Forms.Button(
            verb,
            "outline",
            () => this.swap(new SwapRequest(module.Id, module.Group, alternate.Candidate)),
            ButtonSize.Small,
            !busy);
        toggle.Classes.Add("version-swap");
        AutomationProperties.SetName(toggle, $"{verb} {module.Name} v{alternate.Candidate.Version}");
        // An alternate with no origin is labelled "Bundled".
        var origin = Forms.Text(alternate.Origin ?? "Bundled", "version-origin");
        // A long hostile origin must stay inside the chip row:
        // single-line, so the platform ellipsizes it.
        origin.TextWrapping = TextWrapping.NoWrap;
        origin.TextTrimming = TextTrimming.CharacterEllipsis;
        // With LastChildFill, the origin text, added last, takes whatever width is left between
        // the version on the left and the button on the right. The add order below is therefore
        // required.
        var face = new DockPanel { LastChildFill = true };
        var leading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (alternate.FailedLastStart)
        {
            leading.Children.Add(new StatusLight(
                StatusLightState.Failed,
                "Failed its health check",
                $"{module.Id}/{alternate.Candidate.Version}"));
        }
        leading.Children.Add(Forms.Text("v" + alternate.Candidate.Version, "version-number"));
        DockPanel.SetDock(leading, Dock.Left);
        DockPanel.SetDock(toggle, Dock.Right);
        face.Children.Add(leading);
        face.Children.Add(toggle);
        face.Children.Add(origin);
        var panel = Forms.Stack(2, face);
        if (current && alternate.FailedLastStart)
        {
            panel.Children.Add(Forms.Text("Failed its health check", "version-failed-note"));
        }
        return panel;
    }

    /// <summary>Spreads (or packs) every stacked layer by restating its top <see cref="Layoutable.Margin"/>.</summary>
    /// <param name="gap">The per-layer step, left on the <see cref="Gap"/> or <see cref="FannedGap"/> constant.</param>
    private void Spread(double gap)
    {
        this.gap = gap;
        var count = this.stack.Children.Count;
        // Each child's top margin is its index times the gap. The last child's offset is written
        // separately, but it still works out to (count - 1) * gap.
        for (var index = 0; index < count; index++)
        {
            ((Border)this.stack.Children[index]).Margin = new Thickness(0, (index == count - 1 ? count - 1 : index) * gap, 0, 0);
        }
    }
}
