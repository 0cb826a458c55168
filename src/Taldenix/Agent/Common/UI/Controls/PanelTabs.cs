using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// How a <see cref="PanelTabs{TKey}"/> strip deals with tabs wider than its room.
/// </summary>
public enum PanelTabsOverflow
{
    /// <summary>One line the tabs share out — they end-trim, never shed.</summary>
    Trim,
    /// <summary>Tabs at their natural width, scrolling inside a horizontal track.</summary>
    Scroll,
}

/// <summary>
/// A strip of one-line toggle tabs in a fixed left-to-right order, with a leading-edge
/// placeholder tab standing in while the strip has no tabs.
/// </summary>
/// <typeparam name="TKey">
/// The caller's tab identity — <c>bool</c> for a view the box shows or hides, an enum
/// for tabs that open documents, anything an equality comparer compares.
/// </typeparam>
public sealed class PanelTabs<TKey> : UserControl
{
    private const double WheelStep = 50;

    private readonly Panel row;
    private readonly ScrollViewer? scroller;
    /// <summary>
    /// Tabs are matched to their buttons by key, so a key that stays keeps its button and only the
    /// changed fields are applied again.
    /// </summary>
    private readonly KeyedViews<TKey, PanelTab<TKey>, ToggleButton> tabs;
    private readonly Action<TKey> selected;
    private readonly ToggleButton placeholder = Placeholder();
    /// <summary>
    /// These two fields remember the checked tab from the last Show, so a repeat Show with the same
    /// checked tab does not scroll again.
    /// </summary>
    private TKey shownChecked;
    private bool anyShownChecked;

    /// <summary>A tab strip that trims its tabs to share its width.</summary>
    /// <param name="automationName">The strip's own automation name — every member tab keeps its title.</param>
    /// <param name="selected">What pressing a tab does — and a press on the already-pressed tab.</param>
    public PanelTabs(string automationName, Action<TKey> selected) : this(automationName, selected, PanelTabsOverflow.Trim)
    {
    }

    /// <summary>A tab strip, told how it overflows.</summary>
    /// <param name="automationName">The strip's own automation name — every member tab keeps its title.</param>
    /// <param name="selected">What pressing a tab does — and a press on the already-pressed tab.</param>
    /// <param name="overflow">
    /// <see cref="PanelTabsOverflow.Trim"/> trims under pressure;
    /// <see cref="PanelTabsOverflow.Scroll"/> gives a horizontal scroll the wheel turns instead.
    /// </param>
    public PanelTabs(string automationName, Action<TKey> selected, PanelTabsOverflow overflow)
    {
        this.selected = selected;
        tabs = new KeyedViews<TKey, PanelTab<TKey>, ToggleButton>(
            tab => tab.Key,
            Create,
            Apply);
        Classes.Add("plugin-panel-tabs");
        AutomationProperties.SetName(this, automationName);
        if (overflow == PanelTabsOverflow.Scroll)
        {
            Classes.Add("scroll");
            row = new StackPanel { Orientation = Orientation.Horizontal };
            scroller = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = row,
            };
            // Tunnel, so the turn is read before the viewer's own handling takes it:
            // a vertical wheel turn becomes a horizontal scroll.
            scroller.AddHandler(InputElement.PointerWheelChangedEvent, Wheel, RoutingStrategies.Tunnel);
            Content = scroller;
        }
        else
        {
            // Tabs share the strip out, and end trimming shortens a caption until it fits.
            row = new OneLinePanel();
            Content = row;
        }
        // The strip starts with only the placeholder, so it has one tab's height before the first
        // Show.
        row.Children.Add(placeholder);
    }

    /// <summary>
    /// Syncs the strip to <paramref name="tabs"/>. Present keys' tabs are updated in
    /// place; new keys build; keys that left drop out. The leading-edge placeholder is
    /// added while there are no tabs, and a change of checked tab scrolls it into view.
    /// </summary>
    public void Show(IReadOnlyList<PanelTab<TKey>> tabs)
    {
        // Applying the list resets the row's children to the tabs' buttons; the placeholder is
        // only put back below when the list is empty.
        this.tabs.Apply(row.Children, tabs);
        if (tabs.Count == 0)
        {
            // Nothing to press: the strip keeps its one standing-in tab rather than
            // collapsing to an empty line.
            row.Children.Add(placeholder);
        }
        foreach (var tab in tabs)
        {
            // Checked is set again after the sync, so every tab's pressed state matches the list
            // even when a click checked one locally.
            this.tabs.Find(tab.Key).IsChecked = tab.Checked;
        }
        var shown = tabs.FirstOrDefault(tab => tab.Checked);
        // The change reads against these fields rather than the key itself, so a TKey
        // whose default is null cannot be mistaken for "nothing checked".
        var changed = shown is null
            ? anyShownChecked
            : !anyShownChecked || !EqualityComparer<TKey>.Default.Equals(shownChecked, shown.Key);
        anyShownChecked = shown is not null;
        shownChecked = shown is null ? default! : shown.Key;
        if (changed)
        {
            BringCheckedIntoView();
        }
    }

    /// <summary>
    /// Scrolls the first checked tab into the strip — no-op on a trimming strip, whose
    /// tabs share out width rather than overflow. Posted at Loaded priority, so the
    /// strip has its room first.
    /// </summary>
    public void BringCheckedIntoView()
    {
        if (scroller is null)
        {
            return;
        }
        // The scroll waits for Loaded priority, so newly added tabs have been measured and
        // arranged before they are scrolled into view.
        Dispatcher.UIThread.Post(() =>
        {
            // The placeholder is skipped; it stands in while the strip is empty and is never the
            // checked tab.
            var tab = row.Children.OfType<ToggleButton>().FirstOrDefault(button => button != placeholder && button.IsChecked == true);
            if (tab is null)
            {
                return;
            }
            tab.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    // A horizontal scroll already in the wheel passes through; a vertical turn scrolls
    // the strip sideways while there is room to scroll.
    private void Wheel(object? sender, PointerWheelEventArgs e)
    {
        var scroller = this.scroller!;
        // The room is how far the strip can scroll; at zero or below, every tab fits and the wheel
        // passes on.
        var room = scroller.Extent.Width - scroller.Viewport.Width;
        if (e.Delta.X == 0 && e.Delta.Y != 0 && room > 0)
        {
            // A positive delta Y, a turn away from the user, moves the strip back towards its
            // start; each notch moves 50 units, clamped between 0 and the room.
            scroller.Offset = new Vector(Math.Clamp(scroller.Offset.X - e.Delta.Y * WheelStep, 0, room), scroller.Offset.Y);
            e.Handled = true;
        }
    }

    private ToggleButton Create(PanelTab<TKey> tab)
    {
        var button = new ToggleButton();
        button.Classes.Add("plugin-panel-tab");
        Apply(button, tab);
        var key = tab.Key;
        button.Click += (_, _) =>
        {
            // A press never unchecks: the tab stays checked and the caller hears the key.
            button.IsChecked = true;
            selected(key);
        };
        return button;
    }

    private static void Apply(ToggleButton button, PanelTab<TKey> tab)
    {
        button.Content = tab.Title;
        ToolTip.SetTip(button, tab.Title);
        AutomationProperties.SetName(button, tab.Title);
        button.IsChecked = tab.Checked;
        button.IsEnabled = tab.Enabled;
    }

    // The standing-in tab at the strip's leading edge: not focusable, and kept out of
    // the automation tree's control view.
    private static ToggleButton Placeholder()
    {
        var button = new ToggleButton
        {
            Content = "Preview",
            Focusable = false,
        };
        button.Classes.Add("plugin-panel-tab");
        button.Classes.Add("placeholder");
        // The raw view hides the placeholder from the control view of screen readers, which read
        // only the real tabs.
        AutomationProperties.SetAccessibilityView(button, AccessibilityView.Raw);
        return button;
    }

    /// <summary>
    /// A single-line panel that gives each child its natural width when they all fit,
    /// and otherwise shares the width out so the narrow ones keep theirs and the wide
    /// ones split what is left.
    /// </summary>
    private sealed class OneLinePanel : Panel
    {
        private double[] widths = [];

        protected override Size MeasureOverride(Size availableSize)
        {
            var natural = new double[Children.Count];
            // Natural widths first; children cut below theirs are measured again at
            // their share, and the tallest result sets the height.
            var measured = 0.0;
            for (var index = 0; index < Children.Count; index++)
            {
                // Measuring at infinite width gives each child its natural one-line width before
                // any sharing.
                Children[index].Measure(new Size(double.PositiveInfinity, availableSize.Height));
                natural[index] = Children[index].DesiredSize.Width;
            }
            widths = Share(natural, availableSize.Width);
            for (var index = 0; index < Children.Count; index++)
            {
                if (widths[index] < natural[index])
                {
                    // Only the children cut below their natural width are measured again, so their
                    // captions trim at their share.
                    Children[index].Measure(new Size(widths[index], availableSize.Height));
                }
                measured = Math.Max(measured, Children[index].DesiredSize.Height);
            }
            return new Size(widths.Sum(), measured);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The half-unit tolerance keeps rounding in the width from forcing a fresh share when
            // measure and arrange agree.
            if (widths.Length != Children.Count || widths.Sum() > finalSize.Width + 0.5)
            {
                // The measurement's share was meant for another width, so the sharing
                // is done again at the width the arrange has.
                widths = Share(Children.Select(child => child.DesiredSize.Width).ToArray(), finalSize.Width);
            }
            var offset = 0.0;
            for (var index = 0; index < Children.Count; index++)
            {
                Children[index].Arrange(new Rect(offset, 0, widths[index], finalSize.Height));
                offset += widths[index];
            }
            return finalSize;
        }

        // A water-filling pass: the narrowest columns settle first at what they ask
        // for, and the width they leave is shared out among the rest; when nobody left
        // fits under the share, the rest split what is left evenly.
        private static double[] Share(double[] natural, double width)
        {
            var shares = natural.ToArray();
            // When the width is infinite or every natural width fits, each child keeps its natural
            // width and nothing is shared.
            if (double.IsInfinity(width) || natural.Sum() <= width)
            {
                return shares;
            }
            var unsettled = Enumerable.Range(0, natural.Length).ToList();
            var remaining = width;
            while (unsettled.Count > 0)
            {
                var share = remaining / unsettled.Count;
                // Example: width 100 and naturals 10, 60, 80 give a share of 33.3; the 10 settles,
                // leaving 90 for two, 45 each; neither 60 nor 80 fits, so each gets 45.
                var asks = unsettled.Where(index => natural[index] <= share).ToArray();
                if (asks.Length == 0)
                {
                    foreach (var index in unsettled)
                    {
                        // The share is floored at zero so that no child is ever given a negative
                        // width.
                        shares[index] = Math.Max(0, share);
                    }
                    break;
                }
                foreach (var index in asks)
                {
                    remaining -= natural[index];
                    unsettled.Remove(index);
                }
            }
            return shares;
        }
    }
}
