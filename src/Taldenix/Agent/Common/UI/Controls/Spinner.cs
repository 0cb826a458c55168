/*
 * Builds a fixed-size arc whose stroke follows the inherited Foreground and spins it with one
 * animation shared by all instances, created in the static constructor and played on each arc's
 * RotateTransform.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Styling;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// Three-quarter arc turning once a second. The stroke follows the inherited
/// Foreground, so styles decide its colour.
/// </summary>
public sealed class Spinner : Decorator
{
    private static readonly Animation Turn;

    public Spinner(double size = 12)
    {
        Width = size;
        Height = size;

        var arc = new Arc
        {
            StartAngle = 0,
            SweepAngle = 270,
            StrokeThickness = Math.Max(1.5, size / 8),
            StrokeLineCap = PenLineCap.Round,
            RenderTransform = new RotateTransform()
        };
        arc.Bind(Shape.StrokeProperty, this.GetObservable(TextElement.ForegroundProperty));
        LoopingAnimation.Play(arc, Turn);

        Child = arc;
        // The spinner class lets styles target the control.
        Classes.Add("spinner");
    }

    static Spinner()
    {
        Turn = new Animation
        {
            Duration = TimeSpan.FromSeconds(1),
            IterationCount = IterationCount.Infinite,
            Children =
            {
                new() { Cue = new Cue(0d), Setters = { new Setter(RotateTransform.AngleProperty, 0d) } },
                new() { Cue = new Cue(1d), Setters = { new Setter(RotateTransform.AngleProperty, 360d) } }
            }
        };
    }
}
