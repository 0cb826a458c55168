using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Icons;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// One vocabulary for agent panels: section headers, rows, small buttons, notes and
/// tags, each built from a stock control and marked with its panel style class.
/// </summary>
public static class PanelParts
{
    /// <summary>
    /// A section header: title on the left, count on the right. The out-parameters are
    /// the title and count the caller fills in. Pair with <see cref="ShowSection"/>,
    /// which sets both and keeps their automation name in step with the visible text.
    /// </summary>
    public static DockPanel Section(out TextBlock title, out TextBlock count)
    {
        // The class is added after Header builds the line, so the same header shape serves both
        // the plain section and the collapsible one, which takes its class on the expander
        // instead.
        var header = Header(out title, out count);
        header.Classes.Add("panel-section");
        return header;
    }

    /// <summary>Sets a section's visible text and its matching automation name together.</summary>
    public static void ShowSection(Control header, TextBlock title, TextBlock count, string text, int? number)
    {
        // The title is upper-cased with invariant rules so it reads the same whatever the user's
        // culture; the automation name below keeps the text as given, so a screen reader does not
        // spell out capitals.
        title.Text = text.ToUpperInvariant();
        // A null number leaves the count empty rather than showing zero, so a section can hide its
        // count without removing the text block.
        count.Text = number?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        // The automation name joins text and count, "Files" and 3 giving "Files, 3", so the count
        // is announced along with the title; with no number it is the text alone.
        AutomationProperties.SetName(header, number is { } n ? string.Create(CultureInfo.InvariantCulture, $"{text}, {n}") : text);
    }

    /// <summary>
    /// A collapsible section: the same title-and-count header as <see cref="Section"/>,
    /// wrapping <paramref name="content"/> in an <see cref="Expander"/> that opens and
    /// closes it. <paramref name="plainWhenOpen"/> marks the section as plain while open,
    /// for a header that stays pinned at the panel's top above a scrolling body. The
    /// out-parameter is the count the caller fills in.
    /// </summary>
    public static Expander CollapsibleSection(string text, Control content, bool open, bool plainWhenOpen, out TextBlock count)
    {
        var header = Header(out var title, out count);
        // Only the title is set here; the count comes back through the out-parameter and stays
        // empty until the caller fills it.
        title.Text = text.ToUpperInvariant();
        var expander = new Expander
        {
            Header = header,
            Content = content,
            IsExpanded = open,
        };
        expander.Classes.Add("panel-section");
        if (plainWhenOpen)
        {
            expander.Classes.Add("plain-when-open");
        }
        // The name goes on the expander rather than the header, since the expander is the control
        // that opens and closes.
        AutomationProperties.SetName(expander, text);
        return expander;
    }

    /// <summary>
    /// A selectable panel row: a button in the panel row style. The caller sets what a
    /// press does.
    /// </summary>
    public static Button Row()
    {
        var row = new Button();
        row.Classes.Add("panel-row");
        return row;
    }

    /// <summary>
    /// A flat full-width panel row: content filling the width, with optional icon
    /// <paramref name="actions"/> docked at its trailing edge — the file-row shape.
    /// </summary>
    public static DockPanel FlatRow(Control content, params Control[] actions)
    {
        var row = new DockPanel();
        row.Classes.Add("panel-flat-row");
        // The trailing stack is only built when there are actions, so a row with none holds its
        // content alone.
        if (actions.Length > 0)
        {
            var end = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            end.Children.AddRange(actions);
            // The end stack is docked right and added before the content, because the DockPanel's
            // last child fills what remains; reversing the order would let the content take the
            // whole width.
            DockPanel.SetDock(end, Dock.Right);
            row.Children.Add(end);
        }
        row.Children.Add(content);
        return row;
    }

    /// <summary>
    /// A small text button in the panels' own sizing, wired to <paramref name="click"/>.
    /// Any variant other than primary or destructive is shown as secondary.
    /// </summary>
    public static Button TextButton(string label, string variant, Func<Task> click)
    {
        // Only "primary" and "destructive" pass through; any other variant string, a misspelling
        // included, falls back to "secondary".
        var button = Forms.Button(label, variant == "primary" || variant == "destructive" ? variant : "secondary",
            click, ButtonSize.ExtraSmall);
        button.Classes.Add("panel-button");
        return button;
    }

    /// <summary>
    /// A small row button: a secondary text button marked for use inside a row — the
    /// per-row button (rename, remove, new child).
    /// </summary>
    public static Button RowButton(string label, Func<Task> click)
    {
        var button = TextButton(label, "secondary", click);
        button.Classes.Add("in-row");
        return button;
    }

    /// <summary>An <see cref="Icons.Icon"/> button: a square with an icon, a tooltip, and an automation name.</summary>
    public static Button IconButton(IconSource icon, string name, Action click, double size = 14, double angle = 0)
    {
        var image = new Icons.Icon { Source = icon, Width = size, Height = size };
        // No transform is made at zero degrees, so an unrotated icon carries none.
        if (angle != 0)
        {
            image.RenderTransform = new RotateTransform(angle);
        }
        var button = new Button { Content = image };
        button.Classes.Add("panel-icon");
        ToolTip.SetTip(button, name);
        AutomationProperties.SetName(button, name);
        // The Click arguments are dropped because the caller's action takes none.
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A single line of body text in the panel note style — a panel's own note or empty state.</summary>
    public static TextBlock Note(string text)
    {
        var note = new TextBlock { Text = text };
        note.Classes.Add("panel-note");
        return note;
    }

    /// <summary>An inline status line, marked as an error when <paramref name="error"/> is set.</summary>
    public static TextBlock Status(string text, bool error = false)
    {
        var status = new TextBlock { Text = text };
        status.Classes.Add("panel-status");
        if (error)
        {
            status.Classes.Add("error");
        }
        return status;
    }

    /// <summary>
    /// A detail read-out for a row — its size, say — docked at the right; pass in
    /// <paramref name="classes"/> to tint it error or success.
    /// </summary>
    public static TextBlock Detail(params string[] classes)
    {
        var detail = new TextBlock();
        detail.Classes.Add("panel-detail");
        // Classes from the caller are added after "panel-detail", so an error or success tint sits
        // on top of the base detail style.
        detail.Classes.AddRange(classes);
        DockPanel.SetDock(detail, Dock.Right);
        return detail;
    }

    /// <summary>A row's name, with a small gap after it.</summary>
    public static TextBlock Name()
    {
        var name = new TextBlock { Margin = new Thickness(0, 0, 8, 0) };
        name.Classes.Add("panel-name");
        return name;
    }

    /// <summary>A status label: a small tag, optionally marked with the style class <paramref name="tone"/>.</summary>
    public static Border Tag(string text, string? tone = null)
    {
        var tag = new Border { Child = new TextBlock { Text = text } };
        tag.Classes.Add("panel-tag");
        // Null tone adds no class; the tone string is used as a style class exactly as given.
        if (tone is not null)
        {
            tag.Classes.Add(tone);
        }
        return tag;
    }

    /// <summary>
    /// A caller-owned strip of text and controls, held between the panel rule and its
    /// scrolling body.
    /// </summary>
    public static Border Bar(Control child)
    {
        var bar = new Border { Child = child };
        bar.Classes.Add("panel-bar");
        return bar;
    }

    /// <summary>Title on the left, count on the right — the shared header line.</summary>
    private static DockPanel Header(out TextBlock title, out TextBlock count)
    {
        var header = new DockPanel();
        count = new TextBlock();
        count.Classes.Add("panel-count");
        // Count is docked right and added before the title, so the title is the last child and
        // fills the rest, trimming with an ellipsis before it could push the count off.
        DockPanel.SetDock(count, Dock.Right);
        title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        title.Classes.Add("panel-section-title");
        header.Children.Add(count);
        header.Children.Add(title);
        return header;
    }
}
