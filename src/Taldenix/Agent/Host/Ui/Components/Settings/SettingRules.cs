/*
 * Decides whether a setting is shown and what unit label it carries, and builds the row that shows
 * one setting. The row is a two-column grid with the name, the optional help text and an optional
 * extra control on the left, and the editor on the right. It also has a context menu for copying,
 * selecting all and resetting. The editor can be swapped through `Control`, and `Show` keeps the
 * changed marker, Reset and the error line in step with the stored state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Sdk;
using static Taldenix.Agent.Common.UI.Controls.Forms;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

internal static class SettingRules
{
    /// <summary>
    /// A setting is visible unless its VisibleWhen rule names a defined controller whose current
    /// value is missing from the rule's value list.
    /// </summary>
    internal static bool IsShown(SettingDefinition setting, PluginSettingValues resolved)
    {
        var when = setting.VisibleWhen;
        if (when is null)
            return true;

        // If the controlling key isn't among this plugin's settings, the rule is ignored and the
        // setting is shown.
        var controller = resolved.Definition.Settings.FirstOrDefault(item => item.Key == when.Key);
        if (controller is null)
            return true;

        // A project-scoped controller has no project value when no project is open, so its default
        // decides instead.
        var current = controller.Scope == SettingScope.Project && resolved.Context.ProjectId is null
            ? resolved.Default<string>(when.Key)
            : resolved.Get<string>(when.Key);
        // The match is ordinal and case-sensitive, so "On" does not match "on".
        return when.Values.Contains(current, StringComparer.Ordinal);
    }

    /// <summary>
    /// Gives null for a null or unlisted unit, so no unit label appears.
    /// </summary>
    internal static string UnitText(SettingUnit? unit) => unit switch
    {
        SettingUnit.Megabytes => "MB",
        SettingUnit.Seconds => "seconds",
        SettingUnit.Minutes => "minutes",
        SettingUnit.Tokens => "tokens",
        SettingUnit.Characters => "characters",
        SettingUnit.Percent => "%",
        SettingUnit.Rounds => "rounds",
        _ => null
    };
}

/// <summary>
/// One setting, laid out beside its name. The control the caller builds decides
/// how the value is edited (a switch, a text box, a drop-down), so this type
/// knows nothing about types, units or persistence, and every value is edited
/// the same way wherever it appears.
/// </summary>
internal sealed class SettingLine
{
    readonly StackPanel name;
    readonly StackPanel text;
    readonly TextBlock changed;
    readonly TextBlock error;
    readonly MenuItem resetting;
    /// <summary>
    /// The editor currently in column 1. It is tracked so that the setter can remove it when a new
    /// one arrives.
    /// </summary>
    Control control;

    internal SettingLine(SettingDefinition definition, Func<Task> reset, Control below = null)
    {
        name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        changed = Text("changed", "setting-changed");
        error = Text(string.Empty, "error");
        resetting = new MenuItem { Header = "Reset" };

        name.Children.Add(Text(definition.DisplayName, "setting-name"));
        text = Stack(2, name);
        if (!string.IsNullOrWhiteSpace(definition.ShortDescription))
            text.Children.Add(Text(definition.ShortDescription, "setting-help"));
        if (below is not null)
            text.Children.Add(below);

        View = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16
        };
        View.Classes.Add("setting-line");
        View.Children.Add(text);

        // The Reset click starts the caller's reset delegate without awaiting the task it returns.
        resetting.Click += (_, _) => reset();
        MenuItem copy = new() { Header = "Copy" };
        copy.Click += (_, _) => TextCopy.RequestAsync(View, CopyText(definition.DisplayName));

        MenuItem chose = new() { Header = "Select All" };
        chose.Click += (_, _) => View.FindAncestorOfType<TextSelectionScope>()?.SelectAll();
        View.ContextMenu = new ContextMenu { ItemsSource = new Control[] { copy, chose, new Separator(), resetting } };

        Panel bar = new() { MinHeight = 32 };
        // Fills column 1 with an empty panel at least 32 pixels high until the caller supplies the
        // real editor.
        Control = bar;
    }

    /// <summary>
    /// The dragged text if a drag selection of this app's texts reaches this
    /// field; otherwise the field's whole text when it has no selection of its
    /// own; otherwise the setting's name and value.
    /// </summary>
    string CopyText(string displayName)
    {
        var drag = View.FindAncestorOfType<TextSelectionScope>();
        if (drag is not null && drag.HasSelectionIn(View))
            return drag.SelectedText;

        // A masked text box copies as empty, so its secret never reaches the clipboard. Switches
        // and drop-downs are read through RowCopy.TextOf.
        var value = control switch
        {
            TextBox { PasswordChar: not default(char) } => string.Empty,
            TextBox text => text.Text ?? string.Empty,
            not null => RowCopy.TextOf(control),
            null => string.Empty
        };

        // With value "30" and name "Timeout" this gives "Timeout: 30". An empty value gives just
        // "Timeout".
        return value.Length > 0 ? $"{displayName}: {value}" : displayName;
    }

    internal Grid View { get; }

    internal Control Control
    {
        set
        {
            // Setting the same control again does nothing, so it isn't removed and re-added.
            if (control == value)
                return;
            // The old editor is removed first, so column 1 holds only one control.
            if (control is not null)
                View.Children.Remove(control);

            control = value;
            value.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(value, 1);
            View.Children.Add(value);
        }
    }

    internal void Show(bool stored, string message)
    {
        // The "changed" tag and the Reset item both follow `stored`. A null message removes the
        // error line, but an empty string keeps it in place with no text.
        Place(name.Children, changed, stored);
        resetting.IsEnabled = stored;
        error.Text = message;
        Place(text.Children, error, message is not null);
    }

    /// <summary>
    /// Adds the item only when missing and removes it only when present, so `Show` can be called
    /// repeatedly without duplicating children.
    /// </summary>
    static void Place(Controls children, Control item, bool applies)
    {
        var has = children.Contains(item);
        if (applies && !has)
            children.Add(item);
        else if (!applies && has)
            children.Remove(item);
    }
}
