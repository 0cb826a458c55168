using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Host.Core.Session;
using Spinner = Taldenix.Agent.Common.UI.Controls.Spinner;

namespace Taldenix.Agent.Host.Ui.Components.Sidebar
{
  /// <summary>
  /// The leading glyphs of sidebar rows and tabs: a
  /// project's icon and the working spinner shared by rows and tabs. Views keep
  /// control over where the glyph sits; these own the look.
  /// </summary>
  public static class Glyphs
  {
    /// <summary>
    /// A new project's glyph: the project's own icon, tinted in its
    /// colour when it has one and shown in its natural colours otherwise.
    /// </summary>
    public static Icon Project(string icon = "", string color = "", double size = 18)
    {
      var glyph = new Icon { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
      glyph.Classes.Add("project-icon");
      ShowProject(glyph, icon, color);
      return glyph;
    }

    /// <summary>
    /// Puts a project's icon and colour on an existing glyph, adding the colour
    /// only when the project has one so the natural render is intact
    /// otherwise.
    /// </summary>
    public static void ShowProject(Icon glyph, string icon, string color)
    {
      ArgumentNullException.ThrowIfNull(glyph);
      glyph.Source = ProjectIcons.Resolve(icon);
      // A null colour or one Color.TryParse rejects falls through to clearing the tint, so the
      // icon keeps its natural colours.
      if (color is not null && Color.TryParse(color, out var tint))
      {
        // A new brush is made only when the tint differs, so reapplying the same colour leaves the
        // existing Foreground in place.
        if (glyph.Foreground is not SolidColorBrush brush || brush.Color != tint)
          glyph.Foreground = new SolidColorBrush(tint);
      }
      else glyph.ClearValue(Icon.ForegroundProperty);
    }

    /// <summary>
    /// The spinner that labels which session has work in flight.
    /// </summary>
    public static Spinner Working(string label)
    {
      var spinner = new Spinner(14);
      ToolTip.SetTip(spinner, label);
      AutomationProperties.SetName(spinner, label);
      return spinner;
    }
  }

  /// <summary>
  /// The attention dot on sidebar rows and tabs: it
  /// carries a style class for an unseen request, a seen request or new output,
  /// and describes its level in its tooltip and accessible name.
  /// </summary>
  public sealed class AttentionDot : Border
  {
    /// <summary>
    /// Nullable so the first assignment in the constructor is never skipped by the equality check,
    /// and its classes, tooltip and name get set.
    /// </summary>
    Attention? level;

    public AttentionDot()
    {
      Width = 8;
      Height = 8;
      CornerRadius = new CornerRadius(4);
      VerticalAlignment = VerticalAlignment.Center;
      Classes.Add("dot");
      Level = Attention.None;
    }

    // Styled as a plain Border so Border styles apply to the dot.
    protected override System.Type StyleKeyOverride => typeof(Border);

    public Attention Level
    {
      get => level ?? Attention.None;
      set
      {
        // Setting the same level again changes nothing, so callers can push the level on every
        // update.
        if (level == value) return;
        level = value;
        // Each class is set or cleared from the new value, so at most one level class is present
        // at a time.
        Classes.Set("request-unseen", value == Attention.RequestUnseen);
        Classes.Set("request-seen", value == Attention.RequestSeen);
        Classes.Set("output", value == Attention.Output);
        string description = value switch
        {
          Attention.RequestUnseen => "New request for you",
          Attention.RequestSeen => "Waiting for your reply",
          Attention.Output => "New activity",
          _ => "No new activity",
        };
        ToolTip.SetTip(this, description);
        AutomationProperties.SetName(this, description);
      }
    }
  }

  /// <summary>
  /// A row's working spinner and attention dot as one glyph cell: the spinner a
  /// running session shows while it works and the dot it raises for new
  /// output or an awaited reply. Both live in one
  /// place, so rows and tabs show the same signal; call sites need only set
  /// the two states they already track.
  /// </summary>
  public sealed class StateGlyphs : StackPanel
  {
    readonly string working;
    Spinner? spinner;

    public StateGlyphs(string working)
    {
      this.working = working;
      Orientation = Orientation.Horizontal;
      Spacing = 6;
      VerticalAlignment = VerticalAlignment.Center;
      Children.Add(Dot);
    }

    public AttentionDot Dot { get; } = new();

    public void Show(bool busy, Attention level)
    {
      // The parent check stops the spinner being inserted twice when busy is reported repeatedly.
      if (busy && spinner?.Parent is null)
      {
        // The spinner is created once on first busy and reused afterwards, so its tooltip and
        // accessible name keep the label given at construction.
        spinner ??= Glyphs.Working(working);
        // Inserting at index 0 keeps the spinner ahead of the dot.
        Children.Insert(0, spinner);
      }
      else if (!busy && spinner?.Parent is not null) Children.Remove(spinner);
      Dot.Level = level;
    }
  }
}
