using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Host.Ui.Components.Settings;

namespace Taldenix.Agent.Host.Core.Theming.Views;

/// <summary>
///     The Text settings page. Each line names one thing on screen - a heading, the body text,
///     code - and its font follows the theme until one is chosen.
/// </summary>
public sealed class TypographyEditor
    : Watching<TypographyEditor.Shown>
{
    private const double SizeStep = 0.5;
    private const int ScaleStep = 5;

    private readonly IThemeManagement themes;
    private readonly ThemeNotifications changes;
    private readonly AppearanceViews views;

    // The screen shows the saved one, so a failed save leaves the saved value on screen with the
    // reason beside it. Saves are serialised, and each re-reads the stored value before it writes.
    private TypographyOverrides saved = TypographyOverrides.Empty;
    private Theme theme = BundledThemeCatalog.Default;
    private Task saving = Task.CompletedTask;
    private string scope = "global";

    private readonly TextBox newSection = new()
    {
        PlaceholderText = "Section name",
    };

    // Each built-in target gets a toggle of its own; named sections are chosen from a combo box.
    private readonly Dictionary<string, ToggleButton> targets = new(StringComparer.Ordinal);
    private readonly ComboBox more = new()
    {
        PlaceholderText = "More",
    };
    private ShownList<string> moreSections = ShownList<string>.Empty;
    private bool syncingMore;

    // The body is rebuilt when the target or the font lists change, and otherwise updated in place.
    private readonly StackPanel body = Forms.Stack(4);
    private string? bodyScope;
    private (ShownList<string> Themed, ShownList<string> Installed) bodyFamilies;

    // Each line's family box, and its size stepper where it has one, by role or entry key.
    private readonly Dictionary<string, (FamilyBox Family, Stepper? Size)> lines = new(
        StringComparer.Ordinal
    );
    private Stepper? scaleStepper;
    private readonly Button reset;
    private readonly TextBlock errorLine = Forms.Text(string.Empty, "error");
    private readonly Border preview = Preview();

    /// <summary>Builds the Text settings page.</summary>
    /// <param name="themes">The theme facade.</param>
    /// <param name="changes">The signal that some host changed the theme or its typography.</param>
    /// <param name="views">The pane's view state, which holds the chosen scope.</param>
    public TypographyEditor(
        IThemeManagement themes,
        ThemeNotifications changes,
        AppearanceViews views
    )
    {
        this.themes = themes;
        this.changes = changes;
        this.views = views;
        Button add = Forms.Button(
            "Add section",
            "secondary",
            AddSection,
            ButtonSize.Small,
            enabled: false
        );
        // Add is enabled only while the trimmed name is a valid section name.
        newSection.TextChanged += (_, _) =>
            add.IsEnabled = TypographyScopes.IsValidSectionName(
                (newSection.Text ?? string.Empty).Trim()
            );
        newSection.Classes.Add("sm");
        newSection.Classes.Add("appearance-section-name");

        // The scope is read when the button is clicked, not when it is built. Reset therefore
        // clears whatever scope is open at that moment.
        reset = Forms.Button(
            "Reset to theme defaults",
            "secondary",
            () => SaveAsync(stored => TypographyScopes.Without(stored, scope)),
            ButtonSize.Small,
            enabled: false
        );
        // The footer search's anchor for the action.
        reset.Name = CoreLayout.Anchor("Reset to theme defaults");
        reset.HorizontalAlignment = HorizontalAlignment.Left;
        errorLine.IsVisible = false;

        TextBlock heading = Forms.Heading("Text", 3);
        heading.Classes.Add("settings-group-title");
        StackPanel stack = Forms.Stack(
            4,
            [
                heading,
                Line("Apply to", null, Targets()),
                Line("Plugin section", null, Forms.Row(newSection, add)),
                body,
                errorLine,
                reset,
                preview,
            ]
        );
        stack.Classes.Add("settings-group");
        AutomationProperties.SetName(stack, "Text");
        Content = stack;
    }

    protected override IEnumerable<UiChangeSubscription> Owners => [new(changes.SubscribeChangesAsync), new(views.SubscribeChangesAsync)];

    /// <inheritdoc />
    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        // The typography is read before the theme. Both are read fresh on every pass, so a change
        // made by another host shows up here.
        TypographyOverrides saved = await themes.GetTypographyAsync(cancellationToken);
        Theme theme = (await themes.GetThemeAsync(cancellationToken)).Theme;
        return new Shown(
            saved,
            theme,
            new ShownList<string>(FontManager.Current.SystemFonts.Select(family => family.Name)),
            views.State.Scope
        );
    }

    /// <inheritdoc />
    protected override void Render(Shown previous, Shown current)
    {
        // These copies are what the save callbacks and the Show methods read between renders.
        // StepAsync, for example, resolves against this theme.
        saved = current.Saved;
        theme = current.Theme;
        scope = current.Scope;

        (IReadOnlyList<string> Themed, IReadOnlyList<string> Installed) families = TypographyScopes.FontFamilies(
            current.Theme,
            current.Fonts
        );
        (ShownList<string> Themed, ShownList<string> Installed) shownFamilies = (
            new ShownList<string>(families.Themed),
            new ShownList<string>(families.Installed)
        );
        // The body is rebuilt only when the scope or one of the two font lists differs from the
        // last build. Otherwise its existing boxes are refreshed in place, which keeps focus and
        // open dropdowns.
        if (bodyScope != current.Scope
            || bodyFamilies != shownFamilies)
        {
            BuildBody(current.Scope, shownFamilies);
        }

        foreach ((string key, ToggleButton target) in targets)
        {
            target.IsChecked = key == current.Scope;
        }

        // The combo box lists the named sections, with the chosen scope selected when it is one of them.
        ShowMore(
            new ShownList<string>(TypographyScopes.NamedSections(current.Saved, current.Theme, current.Scope)),
            current.Scope
        );
        if (current.Scope == "global")
        {
            ShowGlobal();
        }
        else
        {
            ShowSection(current.Scope);
        }

        // Reset is offered only where the scope has something saved.
        reset.IsEnabled = TypographyScopes.HasSaved(current.Saved, current.Scope);
    }

    private static Grid Line(string name, string? anchor, Control control)
    {
        var strip = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        strip.Name = anchor;
        strip.Classes.Add("setting-line");
        TextBlock label = Forms.Text(name, "setting-name");
        label.VerticalAlignment = VerticalAlignment.Center;
        strip.Children.Add(label);
        Grid.SetColumn(control, 1);
        strip.Children.Add(control);
        return strip;
    }

    private WrapPanel Targets()
    {
        WrapPanel panel = Forms.Row();
        panel.Classes.Add("appearance-targets");
        foreach ((string key, string label) in TypographyScopes.Targets)
        {
            var target = new ToggleButton { Content = label };
            target.Classes.Add("appearance-target");
            target.Click += (_, _) =>
            {
                // A toggle button flips itself on click, so clicking the target already chosen
                // would uncheck it. Forcing it back on keeps exactly one target lit until Render
                // syncs them all.
                target.IsChecked = true;
                Choose(key);
            };
            targets[key] = target;
            panel.Children.Add(target);
        }

        more.Classes.Add("sm");
        more.Classes.Add("appearance-more");
        more.SelectionChanged += (_, _) =>
        {
            // Setting the selection in code raises SelectionChanged too. The guard flag and the
            // check against the current scope stop that from calling Choose again and looping
            // through the view state.
            if (!syncingMore
                && more.SelectedItem is ComboBoxItem { Tag: string target }
                && target != scope)
            {
                Choose(target);
            }
        };
        panel.Children.Add(more);
        return panel;
    }

    private void ShowMore(ShownList<string> sections, string chosen)
    {
        syncingMore = true;
        try
        {
            if (sections != moreSections)
            {
                moreSections = sections;
                more.Items.Clear();
                foreach (string section in sections)
                {
                    more.Items.Add(new ComboBoxItem { Content = section, Tag = section });
                }
            }

            // With no named sections the combo box is disabled rather than empty and clickable.
            more.IsEnabled = sections.Count > 0;
            // When the scope is global or a built-in target, no item matches and the selection
            // becomes null.
            more.SelectedItem = more.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => item.Tag as string == chosen);
        }
        finally
        {
            syncingMore = false;
        }
    }

    private void Choose(string target) =>
        views.Update(state => state with { Scope = target });

    private void AddSection()
    {
        // Naming a section chooses it as the scope.
        string name = (newSection.Text ?? string.Empty).Trim();
        // The name is checked again on click. Enter or a fast edit can fire this after the text
        // changed.
        if (!TypographyScopes.IsValidSectionName(name))
        {
            return;
        }

        // Clearing the text also disables Add through the TextChanged handler above.
        newSection.Text = string.Empty;
        Choose(name);
    }

    private void BuildBody(
        string target,
        (ShownList<string> Themed, ShownList<string> Installed) families
    )
    {
        bodyScope = target;
        bodyFamilies = families;
        // The previous body's controls are dropped before new ones are built. Show methods look up
        // lines by key, so stale entries from another scope must not survive.
        lines.Clear();
        scaleStepper = null;
        var controls = new List<Control>();
        if (target == "global")
        {
            foreach ((string role, string name) in TypographyScopes.Roles)
            {
                var family = new FamilyBox(
                    families.Themed,
                    families.Installed,
                    value => Report(
                        SaveAsync(stored => TypographyScopes.WithRole(
                            stored,
                            role,
                            _ => new TypographyRole(value)
                        ))
                    )
                );
                lines[role] = (family, null);
                controls.Add(Line(name, CoreLayout.Anchor(name), family.View));
            }

            scaleStepper = new Stepper(
                "Smaller text",
                "Larger text",
                () => ScaleAsync(-ScaleStep),
                () => ScaleAsync(ScaleStep)
            );
            controls.Add(Line("Text size", CoreLayout.Anchor("Text size"), scaleStepper.View));
        }
        else
        {
            foreach (TextEntry entry in TextEntries.All)
            {
                var family = new FamilyBox(
                    families.Themed,
                    families.Installed,
                    value => Report(
                        SaveAsync(stored => TypographyScopes.WithEntry(
                            stored,
                            target,
                            entry.Key,
                            (TypographyScopes.Saved(stored, target, entry.Key) ?? new TextEntryChoice(null, null))
                                with { Stack = value }
                        ))
                    )
                );
                AutomationProperties.SetName(family.View, entry.Name + " font");
                var size = new Stepper(
                    "Smaller " + entry.Name,
                    "Larger " + entry.Name,
                    () => StepAsync(target, entry, -SizeStep),
                    () => StepAsync(target, entry, SizeStep)
                );
                lines[entry.Key] = (family, size);
                controls.Add(Line(entry.Name, null, Forms.Row(family.View, size.View)));
            }
        }

        body.Children.Clear();
        body.Children.AddRange(controls);
        // The preview takes the section's name, so its sample text resolves like that section. For
        // the global scope it takes none.
        AppearanceSection.SetName(preview, target == "global" ? null : target);
    }

    // Each line shows its own font - the fallback's when nothing is chosen.

    private void ShowGlobal()
    {
        foreach ((string role, _) in TypographyScopes.Roles)
        {
            string? value = TypographyScopes.Saved(saved, role)?.Stack;
            lines[role].Family.Show(value, "Theme default");
        }

        // A missing scale means 100%. At 155 the plus button stays enabled, because 160 is the
        // upper limit. At 160 it is disabled, and at 80 minus is disabled.
        int percent = saved.ScalePercent ?? 100;
        // The stepper is never null here. Render has already built the body for the "global"
        // scope, and that build always creates it.
        scaleStepper!.Show(
            percent == 100
                ? "Default"
                : percent.ToString(CultureInfo.CurrentCulture) + "%",
            percent - ScaleStep >= 80,
            percent + ScaleStep <= 160
        );
    }

    private void ShowSection(string target)
    {
        foreach (TextEntry entry in TextEntries.All)
        {
            (FamilyBox family, Stepper? size) = lines[entry.Key];
            string? chosen = TypographyScopes.Saved(saved, target, entry.Key)?.Stack;
            ResolvedTextEntry effective = saved.Resolve(theme, target, entry);
            family.Show(
                chosen,
                chosen is null ? FirstFamily(effective.Stack) + " (" + (effective.FromEverywhere ? "Everywhere" : "theme") + ")" : "Theme default"
            );
            size!.Show(
                effective.Size.ToString("0.#", CultureInfo.CurrentCulture),
                effective.Size - SizeStep >= 8,
                effective.Size + SizeStep <= 48
            );
        }
    }

    /// <summary>
    /// The label shows only the first family of a CSS-like stack. For example, `"Body Face", serif`
    /// shows as Body Face.
    /// </summary>
    private static string FirstFamily(string stack) =>
        stack.Split(',')[0].Trim().Trim('"', '\'');

    // A section's step starts from the size in force - its own, else the one it falls back to -
    // so the step carries on from the size the screen shows.
    private Task ScaleAsync(int step) => SaveAsync(stored =>
    {
        // The new scale is kept within 80-160. Landing on exactly 100 stores null, so the default
        // is never written down. For example, 95 + 5 gives 100, which saves as null.
        var percent = Math.Clamp(
            (stored.ScalePercent ?? 100) + step,
            80,
            160
        );
        return stored with { ScalePercent = percent == 100 ? null : percent };
    });

    private Task StepAsync(string target, TextEntry entry, double step) => SaveAsync(stored =>
    {
        // The step starts from the resolved size, not just the saved one. A section following a 12
        // pt fallback goes to 12.5 on "+". The result is kept within 8-48.
        var size = Math.Clamp(
            stored.Resolve(theme, target, entry).Size + step,
            8d,
            48d
        );
        // Only the size changes. A saved font stack for the entry is carried over, and a missing
        // choice starts from an empty one.
        return TypographyScopes.WithEntry(stored, target, entry.Key, (TypographyScopes.Saved(stored, target, entry.Key) ?? new TextEntryChoice(null, null)) with { Size = size });
    });

    // A sample of each kind of text and of the buttons, so a change - a font, a size, a scale -
    // reads whole before it is left.
    private static Border Preview()
    {
        var heading = Forms.Text("Heading 1", "h1");
        var stack = Forms.Stack(
            8,
            [
                heading,
                Forms.Heading("Heading 4", 3),
                Forms.Text("Body text reads like this in conversations, lists and settings."),
                Forms.Text("Secondary text reads like this in notes and details.", "appearance-preview-secondary"),
                Forms.Text("const answer = 42;", "appearance-preview-code"),
                Forms.Row(
                    Forms.Button("Primary", "primary", () => { }, ButtonSize.Small),
                    Forms.Button("Secondary", "secondary", () => { }, ButtonSize.Small)
                ),
            ]
        );
        var frame = new Border { Child = Forms.Stack(10, Forms.Text("Preview", "setting-name"), stack) };
        frame.Classes.Add("appearance-preview");
        return frame;
    }

    private Task SaveAsync(Func<TypographyOverrides, TypographyOverrides> change)
    {
        // Each save is chained onto the one before it, and the field then points at the new turn.
        // A burst of clicks therefore saves in click order and never runs two saves at once.
        Task saving = SaveAfterAsync(this.saving, change);
        this.saving = saving;
        return saving;
    }

    // Re-reads the saved value when its turn comes, so each change applies to the previous
    // save's result, and a bad document keeps the reason on screen without rethrowing.
    private async Task SaveAfterAsync(
        Task prior,
        Func<TypographyOverrides, TypographyOverrides> change
    )
    {
        // Waiting on the earlier turn only keeps the order. Its failure is not rethrown here, so
        // one broken save does not cancel the saves queued after it.
        try { await prior; }
        catch (Exception)
        {
            // A turn that broke gives its reason to whoever wrote it; a later one saves its own
            // change over the same document.
        }

        // The error line is cleared at the start of every turn. It shows only the latest save's
        // reason, never a stale one.
        ShowError(null);
        try
        {
            // The stored value is read again when this turn starts, not taken from the screen.
            // Each change then builds on what the turn before it actually wrote.
            TypographyOverrides stored = await themes.GetTypographyAsync();
            await themes.SetTypographyAsync(change(stored));
        }
        catch (InvalidDataException ex)
        {
            ShowError(ex.Message);
        }
    }

    private async Task Report(Task work)
    {
        try { await work; }
        // The save's own reason already spoke through ShowError; only a failure outside that
        // path reaches the user as words.
        catch (Exception ex) when (ex is not OperationCanceledException) { UiRegion.Report(this, ex); }
    }

    private void ShowError(string? message)
    {
        errorLine.Text = message;
        errorLine.IsVisible = message is not null;
    }

    /// <summary>What the page shows: the saved typography, the theme and fonts they fall back to, and the scope the screen has open.</summary>
    public sealed record Shown(
        TypographyOverrides Saved,
        Theme Theme,
        ShownList<string> Fonts,
        string Scope
    );

    /// <summary>
    ///     One font box: a line that follows the fallback, then the theme's families, then the
    ///     installed ones.
    /// </summary>
    private sealed class FamilyBox
    {
        private readonly ComboBox box = new();
        /// <summary>
        /// The empty tag marks the follow item. Selecting it saves null, which clears the choice.
        /// </summary>
        private readonly ComboBoxItem follow = new() { Tag = string.Empty };
        private readonly HashSet<string> listed;
        private ComboBoxItem? extra;
        private string? shown;
        private bool syncing;

        internal FamilyBox(
            IReadOnlyList<string> themed,
            IReadOnlyList<string> installed,
            Action<string> save
        )
        {
            // Family names match ordinally, so names that differ only in case count as different
            // fonts.
            listed = new HashSet<string>(themed.Concat(installed), StringComparer.Ordinal);
            box.Classes.Add("appearance-font");
            box.Items.Add(follow);
            foreach (string family in themed.Concat(installed))
            {
                box.Items.Add(new ComboBoxItem { Content = family, Tag = family });
            }

            box.SelectionChanged += (_, _) =>
            {
                if (syncing
                    || box.SelectedItem is not ComboBoxItem { Tag: string text })
                {
                    return;
                }

                string? chosen = text.Length == 0 ? null : text;
                // Selecting the entry already shown saves nothing. This also covers a selection
                // event raised after Show has already recorded it.
                if (chosen == shown)
                {
                    return;
                }

                shown = chosen;
                save(chosen);
            };
        }

        internal ComboBox View => box;

        // A saved stack missing from the lists gets an item of its own, so a choice the machine
        // does not have anymore is shown and replaceable rather than silently following the theme.
        internal void Show(string? stack, string followLabel)
        {
            // Selections made here come from saved state, not from the user. The flag keeps them
            // from being saved back.
            syncing = true;
            try
            {
                follow.Content = followLabel;
                // Only a stack that is absent from the theme and installed lists needs the extra
                // item. A null stack never does.
                string? recorded = stack is not null && !listed.Contains(stack) ? stack : null;
                if (extra is not null && extra.Tag as string != recorded)
                {
                    box.Items.Remove(extra);
                    extra = null;
                }

                if (recorded is not null && extra is null)
                {
                    extra = new ComboBoxItem { Content = recorded, Tag = recorded };
                    // Index 1 places the extra item right after the follow item and ahead of the
                    // listed families.
                    box.Items.Insert(1, extra);
                }

                box.SelectedItem =
                    stack is null
                        ? follow
                        : box.Items.OfType<ComboBoxItem>().First(item => item.Tag as string == stack);
                shown = stack;
            }
            finally
            {
                syncing = false;
            }
        }
    }

    /// <summary>A minus/value/plus step control, so a small setting needs no typing.</summary>
    private sealed class Stepper
    {
        private readonly Button smaller;
        private readonly Button larger;
        private readonly TextBlock value = Forms.Text(string.Empty, "appearance-size");

        internal Stepper(
            string smallerName,
            string largerName,
            Func<Task> smallerClick,
            Func<Task> largerClick
        )
        {
            smaller = Forms.Button("−", "outline", smallerClick, ButtonSize.Small);
            larger = Forms.Button("+", "outline", largerClick, ButtonSize.Small);
            AutomationProperties.SetName(smaller, smallerName);
            AutomationProperties.SetName(larger, largerName);
            View = Forms.Row(smaller, value, larger);
            View.Classes.Add("appearance-stepper");
        }

        internal WrapPanel View { get; }

        internal void Show(string text, bool canShrink, bool canGrow)
        {
            value.Text = text;
            smaller.IsEnabled = canShrink;
            larger.IsEnabled = canGrow;
        }
    }
}
