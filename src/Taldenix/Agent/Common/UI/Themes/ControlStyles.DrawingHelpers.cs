using System.Runtime.CompilerServices;
using System;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;

namespace Taldenix.Agent.Common.UI.Themes;

/// <summary>
/// Shared chrome for the small controls Avalonia's defaults leave outlined. The surface colours
/// are asset-backed brushes, so the theme stream rebinds them without this code starting one.
/// </summary>
public sealed partial class ControlStyles : Styles
{
    /// <summary>
    /// Three points in a 16-unit box, drawn as one polyline: down-left stroke then the long rising
    /// stroke.
    /// </summary>
    static Point[] MarkGeometry = [
        new Point(3.5, 8.0),
        new Point(6.5, 11.0),
        new Point(12.5, 5.0),
    ];

    // Fully transparent white, the fill shared by two of the deferred brush resources.
    static SolidColorBrush TransparentBrush() => new() { Color = Color.FromUInt32(0x00FFFFFF) };

    static Color Contrast(Color colour)
    {
        // Per-channel sRGB-to-linear step: values at or below 0.03928 scale linearly, the rest
        // follow the 2.4 power curve.
        var linear = static (double channel) =>
            channel <= 0.03928
                ? channel / 12.92
                : Math.Pow((channel + 0.055) / 1.055, 2.4);

        var luminance = (0.2126 * linear(colour.R / 255.0))
            + (0.7152 * linear(colour.G / 255.0))
            + (0.0722 * linear(colour.B / 255.0));

        // Luminance below 0.45 gets white text, otherwise black; mid-grey 128 linearises to about
        // 0.22 and so takes white.
        return luminance < 0.45 ? Colors.White : Colors.Black;
    }
}
