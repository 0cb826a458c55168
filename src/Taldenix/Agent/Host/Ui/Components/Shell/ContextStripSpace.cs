/*
 * An inheritable attached width is copied from a strip's size onto a conversation control, and a
 * spacer measures to that width with zero height. Follow ties the strip's SizeChanged to that
 * width, so any ContextStripSpace under the conversation inherits the new value and remeasures.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

public sealed class ContextStripSpace : Control
{
    public static readonly AttachedProperty<double> StripWidthProperty =
        AvaloniaProperty.RegisterAttached<ContextStripSpace, Control, double>("StripWidth", inherits: true);

    /// <summary>
    /// Registering the property with AffectsMeasure makes each width change invalidate the spacer's
    /// measure.
    /// </summary>
    static ContextStripSpace() =>
        AffectsMeasure<ContextStripSpace>(StripWidthProperty);

    public static double GetStripWidth(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        return control.GetValue(StripWidthProperty);
    }

    public static void SetStripWidth(Control control, double width)
    {
        ArgumentNullException.ThrowIfNull(control);
        control.SetValue(StripWidthProperty, width);
    }

    public static void Follow(Control strip, Control conversation)
    {
        ArgumentNullException.ThrowIfNull(strip);
        ArgumentNullException.ThrowIfNull(conversation);
        strip.SizeChanged += (_, args) => SetStripWidth(conversation, args.NewSize.Width);
    }

    /// <summary>
    /// The spacer reserves only horizontal room, matching the strip's last reported width.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(GetStripWidth(this), 0);
}
