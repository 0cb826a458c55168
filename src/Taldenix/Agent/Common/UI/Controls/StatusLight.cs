using System;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Styling;
using Avalonia;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// State light for a service row: a dot that announces a state and its name through the
/// automation tree, glows while the service is warm, blinks while something is in
/// flight, and holds still when stopped.
/// </summary>
/// <remarks>
/// The animation runs on the whole light, so the dot and its glow pulse together. Timing
/// follows the PulseKey, so each row keeps its own rhythm.
/// </remarks>
public sealed class StatusLight : Decorator
{
    private readonly Ellipse dot;
    private readonly Border glow;

    public StatusLight(StatusLightState light, string label, string pulseKey)
    {
        Light = light;
        PulseKey = pulseKey;
        Width = 24;
        Height = 24;

        ToolTip.SetTip(this, label);
        AutomationProperties.SetName(this, label);

        dot = new Ellipse { Width = 10, Height = 10 };
        // A corner radius of half the width makes the 10 by 10 border round, matching the dot
        // beneath it.
        glow = new Border { Width = 10, Height = 10, CornerRadius = new(5) };
        Child = new Grid { Children = { glow, dot } };
        Classes.Add("status-light");
        // The state class lets styles colour the dot and glow for each state.
        Classes.Add(ClassOf(light));
        dot.Classes.Add("status-dot");
        glow.Classes.Add("status-glow");

        var (period, offset) = PulseOf(pulseKey);
        // Active and Failed pulse at the key's period, Fallback blinks at a fixed 1.1s shifted by
        // the key's offset, Off holds still, and any other state blinks quickly without offset.
        var animation = light switch
        {
            StatusLightState.Active or StatusLightState.Failed => Glow(period, Wait(period, offset)),
            StatusLightState.Fallback => Blink(FallbackBlink, Wait(FallbackBlink, offset)),
            StatusLightState.Off => null,
            _ => Blink(TimeSpan.FromSeconds(0.6), TimeSpan.Zero)
        };
        if (animation is not null) LoopingAnimation.Play(this, animation);
    }

    public StatusLightState Light { get; }
    public string PulseKey { get; }

    public static string ClassOf(StatusLightState light) => light switch
    {
        StatusLightState.Active => "light-active",
        StatusLightState.Off => "light-off",
        StatusLightState.Failed => "light-failed",
        StatusLightState.Fallback => "light-fallback",
        _ => "light-busy"
    };

    /// <summary>
    /// A key always gets the same pulse. FNV over the characters instead of
    /// string.GetHashCode keeps it stable across runs. Period is 2.6-4.2s; offset 0-4s.
    /// </summary>
    public static (TimeSpan Period, TimeSpan Offset) PulseOf(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        unchecked
        {
            // FNV-1a, 32-bit, over the UTF-16 characters; unchecked lets the multiplication wrap
            // modulo 2^32.
            uint hash = 2166136261; foreach (var c in key) hash = (hash ^ c) * 16777619;
            // The low part picks the period, 2.6s plus 0-1.600s, and hash / 1601 picks the offset,
            // 0-4.000s, so both come from one hash while being largely independent.
            return (TimeSpan.FromSeconds(2.6 + hash % 1601 / 1000d), TimeSpan.FromSeconds(hash / 1601 % 4001 / 1000d));
        }
    }

    // Start delay that shifts a cycle of the given period by the given offset.
    private static TimeSpan Wait(TimeSpan period, TimeSpan into) =>
        TimeSpan.FromTicks((period.Ticks - into.Ticks % period.Ticks) % period.Ticks);

    private static Animation Glow(TimeSpan duration, TimeSpan offset) => new()
    {
        Duration = duration,
        Delay = offset,
        IterationCount = IterationCount.Infinite,
        Easing = new SineEaseInOut(),
        Children =
        {
            new() { Cue = new Cue(0), Setters = { new Setter(OpacityProperty, 0.82) } },
            new() { Cue = new Cue(0.5), Setters = { new Setter(OpacityProperty, 1.0) } },
            new() { Cue = new Cue(1), Setters = { new Setter(OpacityProperty, 0.82) } }
        }
    };

    private static Animation Blink(TimeSpan duration, TimeSpan offset) => new()
    {
        Duration = duration,
        Delay = offset,
        IterationCount = IterationCount.Infinite,
        Children =
        {
            // Holding until 49.99% keeps the switch hard-edged
            new() { Cue = new Cue(0), Setters = { new Setter(OpacityProperty, 1.0) } },
            new() { Cue = new Cue(0.4999), Setters = { new Setter(OpacityProperty, 1.0) } },
            new() { Cue = new Cue(0.5), Setters = { new Setter(OpacityProperty, 0.25) } },
            new() { Cue = new Cue(1), Setters = { new Setter(OpacityProperty, 0.25) } }
        }
    };

    private static readonly TimeSpan FallbackBlink = TimeSpan.FromSeconds(1.1);
}

/// <summary>
/// State shown by a <see cref="StatusLight"/>.
/// </summary>
public enum StatusLightState { Busy, Active, Off, Failed, Fallback }
