using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Styling;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Theming;
using Serilog;
using ResourceDictionary = Avalonia.Controls.ResourceDictionary;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// Applies the current appearance to the running application: every resource is written into
/// one merged dictionary, the embedded fonts are loaded into a font collection and the sidebar
/// set is projected from the sidebar tokens. Every control that names a resource by key follows
/// with no rebuild anywhere.
/// </summary>
public sealed class AppearanceResources : IAsyncDisposable, IAppearanceSectionRegistry
{
    // The sidebar keys' prefixes and the tokens they follow: every sidebar key is
    // `<prefix><the rest of the token's key>`.
    private static readonly (string Prefix, string Token)[] SidebarColours =
    [
        ("panel", "color-sidebar"),
        ("raised", "color-sidebar-accent"),
        ("line", "color-sidebar-border"),
        ("text", "color-sidebar-foreground"),
        ("muted", "sidebar-muted"),
        ("faint", "sidebar-faint"),
        ("accent", "color-sidebar-primary"),
        ("ok", "color-success"),
        ("warn", "color-warning"),
        ("danger", "color-destructive"),
    ];

    // The Fluent resources that keep their old key, named after the token they now follow: a
    // view written against them then follows the theme with no change of its own.
    private static readonly (string Key, string Token)[] FluentKeys =
    [
        ("SystemAccentColor", "color-primary"),
        ("ToggleSwitchFillOn", "color-primary.brush"),
        ("ToggleSwitchFillOnPointerOver", "color-primary.brush.90"),
        ("ToggleSwitchFillOnPressed", "color-primary.brush.80"),
        ("ToggleSwitchFillOff", "color-input.brush"),
        ("ToggleSwitchFillOffPointerOver", "color-input.brush"),
        ("ToggleSwitchStrokeOff", "color-input.brush"),
        ("ToggleSwitchStrokeOffPointerOver", "color-input.brush"),
        ("ToggleSwitchKnobFillOn", "color-background.brush"),
        ("ToggleSwitchKnobFillOff", "color-foreground.brush"),
        ("TextControlSelectionHighlightColor", "color-primary.brush.40"),
        ("TextControlPlaceholderForeground", "color-muted-foreground.brush"),
        ("TextControlPlaceholderForegroundPointerOver", "color-muted-foreground.brush"),
        ("TextControlPlaceholderForegroundFocused", "color-muted-foreground.brush"),
        ("ComboBoxPlaceHolderForeground", "color-muted-foreground.brush"),
        ("ComboBoxDropDownGlyphForeground", "color-muted-foreground.brush"),
        ("ProgressBarForeground", "color-primary.brush"),
        ("ProgressBarBackground", "color-primary.brush.20"),
        ("MenuFlyoutPresenterBackground", "color-popover.brush"),
        ("MenuFlyoutPresenterBorderBrush", "color-border.brush"),
        ("MenuFlyoutItemBackgroundPointerOver", "color-accent.brush"),
        ("FlyoutPresenterBackground", "color-popover.brush"),
        ("FlyoutBorderThemeBrush", "color-border.brush"),
        ("ToolTipBackground", "color-primary.brush"),
        ("ToolTipForeground", "color-primary-foreground.brush"),
    ];

    private readonly ResourceDictionary applied = new();
    private readonly ConditionalWeakTable<Control, SectionFonts> members = new();
    private AppearanceState appearance;

    /// <summary>Every resource the current appearance defines, by its key.</summary>
    private IReadOnlyDictionary<string, object>? current;

    /// <summary>The faces in effect.</summary>
    private IReadOnlyList<ThemeFontFace> loadedFaces = [];

    /// <summary>The families the embedded faces provide.</summary>
    private IReadOnlySet<string> loadedFamilies = new HashSet<string>();

    private IAsyncDisposable? subscription;

    /// <summary>The sidebar colours, projected from the current appearance's sidebar tokens.</summary>
    public ResourceDictionary Sidebar { get; } = new();

    public AppearanceResources(AppearanceState appearance) => this.appearance = appearance;

    /// <summary>
    /// Applies the saved appearance and follows every later change.
    /// </summary>
    public async Task StartAsync(Avalonia.Application application)
    {
        ArgumentNullException.ThrowIfNull(application);

        // The dictionary is merged once and never removed; each later apply swaps only its content
        // through Replace, so lookups already resolved against it follow the change.
        application.Resources.MergedDictionaries.Add(applied);
        // Sections register through this registry, so it has to be set before any section control
        // asks for its fonts.
        AppearanceSection.Registry = this;
        // The callback can run off the UI thread; it reads the style there and posts only the
        // apply, because resources and the theme variant must change on the UI thread.
        subscription = await appearance.SubscribeChangesAsync(async cancellationToken =>
        {
            var style = await appearance.GetAsync(cancellationToken).ConfigureAwait(false);
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Apply(application, style));
        });
        // The first apply runs after subscribing, so a change that lands between the two steps
        // still gets applied.
        Apply(application, await appearance.GetAsync());
    }

    /// <summary>Applies the appearance, falling back to the default theme when it cannot be applied.</summary>
    private void Apply(Avalonia.Application application, AppearanceStyle style)
    {
        try
        {
            Show(application, style);
        }
        catch (Exception exception)
        {
            Log.Warning(
                "The theme {Theme} could not be applied, so {Default} is applied: {ErrorDetails}",
                style.Name,
                BundledThemeCatalog.Default.Name,
                LiveDiagnostics.ExceptionText(exception));
            // The fallback is not guarded: a default theme that fails to apply lets the exception
            // reach the caller.
            Show(application, BundledThemeCatalog.DefaultStyle);
        }
    }

    private void Show(Avalonia.Application application, AppearanceStyle style)
    {
        // The collection is replaced only when the faces change.
        if (style.Resources.TryGetValue("font-faces", out var faces)
            && faces is IReadOnlyList<ThemeFontFace> list
            && !list.SequenceEqual(loadedFaces))
        {
            LoadFaces(list);
        }

        // Faces load before the stacks resolve, so each stack is matched against the families the
        // current faces provide.
        var all = new Dictionary<string, object>(style.Resources, StringComparer.Ordinal);
        if (style.Resources.TryGetValue("font-stacks", out var stacks)
            && stacks is IReadOnlyDictionary<string, string> map)
        {
            foreach (var (key, alias) in map)
            {
                // A stack's key is overwritten with the resolved family, replacing whatever raw
                // value the style gave that key.
                all[key] = ThemeResources.Family(alias, loadedFamilies);
            }
        }

        var fluent = new ResourceDictionary();
        foreach (var (key, value) in all)
        {
            fluent[key] = value;
        }

        // Aliases are written after the tokens, so a Fluent key also present among the tokens
        // takes the token's value; a missing token leaves the Fluent default in place.
        foreach (var (fluentKey, token) in FluentKeys)
        {
            if (all.TryGetValue(token, out var value))
            {
                fluent[fluentKey] = value;
            }
        }

        Replace(applied, fluent);
        // Sections read from this copy, so it is set before they refill; it includes the resolved
        // font stacks.
        current = all;
        foreach (var (control, font) in members)
        {
            Fill(font.Section, font.Fonts);
        }

        var sidebar = new ResourceDictionary();
        foreach (var (prefix, token) in SidebarColours)
        {
            foreach (var (key, value) in style.Resources)
            {
                // Only the bare token or its ".brush" forms match. For example
                // "color-sidebar.brush.90" becomes "panel.brush.90". Tokens sharing a prefix also
                // match: "color-sidebar-accent.brush" under the "panel" entry gives
                // "panel-accent.brush" as well.
                if (key == token || key.StartsWith($"{token}.brush", StringComparison.Ordinal))
                {
                    sidebar[prefix + key[token.Length..]] = value;
                }
            }
        }

        Replace(Sidebar, sidebar);
        application.RequestedThemeVariant = style.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    /// <summary>
    /// A null section unregisters the control and clears the font values bound on it, so it
    /// inherits them again.
    /// </summary>
    void IAppearanceSectionRegistry.SectionChanged(Control control, string section)
    {
        if (section is null)
        {
            if (members.TryGetValue(control, out var removed))
            {
                control.Resources.MergedDictionaries.Remove(removed.Fonts);
                members.Remove(control);
            }

            control.ClearValue(TextElement.FontFamilyProperty);
            control.ClearValue(TextElement.FontSizeProperty);
            return;
        }

        // The body font and size are bound by resource key, so they resolve through the control's
        // own merged section dictionary ahead of the application's.
        control.Bind(TextElement.FontFamilyProperty, control.GetResourceObservable("font-body"));
        control.Bind(TextElement.FontSizeProperty, control.GetResourceObservable("font-size-body"));

        // A control gets one holder for its lifetime; a later section change refills it instead of
        // merging another dictionary. The weak table keeps no control alive.
        if (!members.TryGetValue(control, out var holder))
        {
            holder = new SectionFonts();
            members.Add(control, holder);
            control.Resources.MergedDictionaries.Add(holder.Fonts);
        }

        holder.Section = section;
        Fill(section, holder.Fonts);
    }

    /// <summary>Replaces the theme's font collection with one holding the given faces.</summary>
    private void LoadFaces(IReadOnlyList<ThemeFontFace> faces)
    {
        var key = new Uri("fonts:taldenix-theme");
        // The old collection goes first, so the same key can be registered again with the new
        // faces.
        FontManager.Current.RemoveFontCollection(key);
        loadedFaces = faces;

        var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        loadedFamilies = families;
        // An empty list leaves no theme collection registered and no embedded families.
        if (faces.Count == 0)
        {
            return;
        }

        var collection = new ThemeFontCollection(key);
        foreach (var face in faces)
        {
            if (collection.Add(face))
            {
                families.Add(face.Family);
            }
            else
            {
                Log.Warning("The theme font {Family} {Weight} {Style} could not be loaded", face.Family, face.Weight, face.Style);
            }
        }

        FontManager.Current.AddFontCollection(collection);
    }

    /// <summary>
    /// Each key "section:&lt;name&gt;:&lt;rest&gt;" becomes "&lt;rest&gt;" in the holder. For
    /// example "section:chat:font-body" becomes "font-body" for section "chat".
    /// </summary>
    private void Fill(string section, ResourceDictionary holder)
    {
        var dictionary = new ResourceDictionary();
        string prefix = $"section:{section}:";
        if (current is not null)
        {
            foreach (var (key, value) in current)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    dictionary[key[prefix.Length..]] = value;
                }
            }
        }

        Replace(holder, dictionary);
    }

    /// <summary>Replaces a holder's whole content without giving up its place among the providers that already hold a reference to it.</summary>
    private static void Replace(ResourceDictionary holder, ResourceDictionary next)
    {
        // The holder keeps exactly one merged child; swapping index 0 changes content without
        // replacing the holder object others already reference.
        if (holder.MergedDictionaries.Count is 0)
        {
            holder.MergedDictionaries.Add(next);
            return;
        }

        holder.MergedDictionaries[0] = next;
    }

    public async ValueTask DisposeAsync()
    {
        if (subscription is not null)
        {
            await subscription.DisposeAsync();
        }
    }

    private sealed class SectionFonts
    {
        public string Section { get; set; } = "";

        public ResourceDictionary Fonts { get; } = new();
    }

    /// <summary>Holds the faces a theme embeds, each read through its own reader.</summary>
    private sealed class ThemeFontCollection(Uri key) : FontCollectionBase
    {
        private readonly List<Reader> readers = [];

        public override Uri Key { get; } = key;

        /// <summary>Registers a face, by false when its data does not read as a font.</summary>
        public bool Add(ThemeFontFace face)
        {
            // Invalid base64 throws here instead of returning false; inside Show that sends the
            // apply to the fallback theme.
            using var stream = new MemoryStream(Convert.FromBase64String(face.Data));
            var reader = new Reader();
            // The reader is kept even when the read fails.
            readers.Add(reader);
            if (!reader.TryAddGlyphTypeface(stream, out var glyph))
            {
                return false;
            }

            // Any style other than "italic" or "oblique", including null, reads as normal.
            var style = face.Style switch
            {
                "italic" => FontStyle.Italic,
                "oblique" => FontStyle.Oblique,
                _ => FontStyle.Normal,
            };
            return TryAddGlyphTypeface(face.Family, new FontCollectionKey(style, (FontWeight)face.Weight, FontStretch.Normal), glyph);
        }
    }

    /// <summary>A font collection used only to read one face's data.</summary>
    private sealed class Reader : FontCollectionBase
    {
        public override Uri Key { get; } = new("fonts:taldenix-theme-reader");
    }
}
