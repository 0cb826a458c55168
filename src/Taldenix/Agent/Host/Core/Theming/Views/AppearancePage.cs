/*
 * Shows the theme settings as a wrap of clickable cards with an import button above them. Each
 * card has four colour swatches, an in-use badge and, for imported themes, a delete button.
 * ReadAsync fetches the theme list and the current theme key. Render copies that snapshot into
 * fields and rebuilds the view through Draw. The import and delete handlers set the importing flag
 * and the status message, then call Draw themselves so the button state and note update without a
 * new read. Owners passes the theme change subscription to the base class.
 */
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Ui.Components.Settings;
using Serilog;
namespace Taldenix.Agent.Host.Core.Theming.Views;
public sealed class AppearancePage : Watching<AppearancePage.Shown>
{
    /// <summary>
    /// Colour keys looked up in order in each theme's resolved colours, one grid column per key, so
    /// the count must stay equal to the four columns Card declares.
    /// </summary>
    private static readonly string[] Swatches = ["panel", "raised", "text", "accent"];

    private readonly IThemeManagement themes;
    private readonly ThemeNotifications changes;
    private readonly IFilePicker files;
    /// <summary>
    /// Last rendered snapshot, read by Draw and Card on every redraw.
    /// </summary>
    private ShownList<ThemeCatalogEntry> entries;
    private string inUse;
    /// <summary>
    /// While true, Draw renders the import button disabled.
    /// </summary>
    private bool importing;
    /// <summary>
    /// When not null, shown as a note under the cards until the next import or delete replaces it.
    /// </summary>
    private string? message;

    public AppearancePage(IThemeManagement themes, ThemeNotifications changes, IFilePicker files)
    {
        this.themes = themes;
        this.changes = changes;
        this.files = files;
        entries = ShownList<ThemeCatalogEntry>.Empty;
    }

    public sealed record Shown(ShownList<ThemeCatalogEntry> Entries, string InUse)
    {
        public ShownList<ThemeCatalogEntry> Entries { get; init; } = Entries;

        public string InUse { get; init; } = InUse;
    }

    protected override IEnumerable<UiChangeSubscription> Owners => [new(changes.SubscribeChangesAsync)];

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        var listed = await themes.ListThemesAsync(cancellationToken);
        var catalogue = new ShownList<ThemeCatalogEntry>(listed);
        var current = await themes.GetThemeAsync(cancellationToken);
        // The current theme's key is compared with each entry's Key to choose the active card.
        return new(catalogue, current.Key);
    }

    protected override void Render(Shown previous, Shown current)
    {
        entries = current.Entries;
        inUse = current.InUse;
        Draw();
    }

    /// <summary>
    /// Builds a new control tree from the fields on each call and replaces Content, so any field
    /// change shows only after another Draw.
    /// </summary>
    private void Draw()
    {
        var cards = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, ItemSpacing = 12, LineSpacing = 12 };
        foreach (var entry in entries)
        {
            cards.Children.Add(Card(entry));
        }
        var import = Forms.Button("Import theme…", "secondary", ImportAsync, ButtonSize.Default, enabled: !importing);
        import.Name = CoreLayout.Anchor("Import theme");
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = Forms.Heading("Theme", 3);
        title.Classes.Add("settings-group-title");
        header.Children.Add(title);
        Grid.SetColumn(import, 1);
        header.Children.Add(import);
        var group = Forms.Stack(12, header, cards);
        if (message != null)
        {
            group.Children.Add(Forms.Text(message, "settings-note"));
        }
        group.Name = CoreLayout.Anchor("Theme");
        group.Classes.Add("settings-group");
        Content = group;
    }

    private Border Card(ThemeCatalogEntry entry)
    {
        // Computed once per card and captured by the click handler, so it reflects inUse at draw
        // time.
        var active = entry.Key == inUse;
        var colours = entry.Theme.ResolvedColours();

        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
        for (var i = 0; i < Swatches.Length; i++)
        {
            var swatch = new Border();
            // A missing key or an unparsable value leaves that column transparent; for example, a
            // theme with no "accent" entry shows three coloured columns and an empty fourth.
            swatch.Background = colours.TryGetValue(Swatches[i], out var value) && Color.TryParse(value, out var colour)
                ? new ImmutableSolidColorBrush(colour)
                : Brushes.Transparent;
            Grid.SetColumn(swatch, i);
            bar.Children.Add(swatch);
        }

        // Clicking the card already in use does nothing; otherwise it asks themes to switch, and
        // this handler does not redraw.
        var button = Forms.Button(string.Empty, "ghost", () => active ? Task.CompletedTask : themes.UseThemeAsync(entry.Key), ButtonSize.Large);
        var preview = new Border { Child = bar };
        preview.Classes.Add("theme-swatches");
        button.Content = Forms.Stack(8, preview, Forms.Text(entry.DisplayName, "theme-card-name"));
        button.Classes.Add("theme-card-choose");
        AutomationProperties.SetName(button, entry.DisplayName);

        var marks = Forms.Row();
        if (active)
        {
            marks.Children.Add(new Badge("In use", BadgeVariant.Success));
        }

        // Only entries with a file name get the Imported badge and a Delete button.
        if (entry.FileName != null)
        {
            marks.Children.Add(new Badge("Imported", BadgeVariant.Info));
            marks.Children.Add(Forms.Button("Delete", "ghost", () => DeleteAsync(entry), ButtonSize.Small));
        }

        marks.Classes.Add("theme-card-marks");

        var card = new Border { Child = Forms.Stack(4, button, marks) };
        card.Classes.Add("theme-card");
        card.Classes.Set("active", active);
        return card;
    }

    private async Task ImportAsync()
    {
        // Set and drawn before the picker opens, so the button is disabled during picking and
        // importing.
        importing = true;
        Draw();
        try
        {
            var chosen = await files.PickFilesAsync("Import theme");
            // An empty pick leaves the message unchanged; only the first chosen file is imported.
            if (chosen.Count != 0)
            {
                var result = await themes.ImportThemeAsync(chosen[0]);
                message = result.Entry != null
                    ? $"Imported {result.Entry.DisplayName}."
                    : "The theme was not imported: " + result.Error;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.ForContext<AppearancePage>().Error(ex, "The theme import could not run ({ErrorType})", ex.GetType().Name);
            message = "The theme was not imported: " + ex.Message;
        }
        finally
        {
            // Cleared on success and failure alike, so the Draw that follows re-enables the
            // button.
            importing = false;
        }
        Draw();
    }

    private async Task DeleteAsync(ThemeCatalogEntry entry)
    {
        try
        {
            // On failure the result's Error text is appended to the message.
            var result = await themes.DeleteThemeAsync(entry.Key);
            message = result.Deleted
                ? $"Deleted {entry.DisplayName}. Its file was kept as a .bak backup."
                : "The theme was not deleted: " + result.Error;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.ForContext<AppearancePage>().Error(ex, "The theme delete could not run ({ErrorType})", ex.GetType().Name);
            message = "The theme could not be deleted.";
        }
        Draw();
    }
}
