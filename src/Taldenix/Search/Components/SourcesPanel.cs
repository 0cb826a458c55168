/*
 * Shows the registered search sources as sortable rows, grouped into folders and conversations,
 * with add, edit and remove actions and a processing settings section below them. A
 * SourceCatalogFeed pushes each new SourceList into the catalog field and calls Render. Feed
 * errors and action errors both go to the shared error text. Add and remove run through
 * PerformAsync, whose busy flag allows one operation at a time, and every remote call uses the
 * lifetime token. Disposal cancels that token before disposing the feed and the processing panel.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Avalonia.Interactivity;
using Avalonia.Input;
using System.Collections.Concurrent;
namespace Taldenix.Search.Components;
public sealed class SourcesPanel : UserControl, IAsyncDisposable {
    readonly SearchClient client;
    readonly Func<CancellationToken, Task<string?>> selectDirectory;
    readonly Action<string> saved;
    readonly SourceCatalogFeed feed;
    readonly SearchLayer layer;
    /// <summary>
    /// Passed to every client call and editor, and cancelled first on dispose so pending work stops
    /// and no further rendering happens.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly Button add;
    readonly Button sort = new();
    readonly TextBlock error = SearchControls.Text(string.Empty, "search-error");
    readonly StackPanel rows = new(), conversations = new();
    readonly ProcessingSettingsPanel processing;
    /// <summary>
    /// Holds the first disposal task so repeated DisposeAsync calls await the same work.
    /// </summary>
    Task? disposing;
    SourceList catalog = new(Array.Empty<SourceSnapshot>());
    /// <summary>
    /// busy is set only inside PerformAsync; each Render turns it into disabled Add, Edit and
    /// Remove buttons.
    /// </summary>
    bool ascending = true, busy;
    public SourcesPanel(SearchClient client, Func<CancellationToken, Task<string?>> selectDirectory, Action<string> saved,
        Func<string, Task> revealFolder) {
        this.client = client;
        this.selectDirectory = selectDirectory;
        this.saved = saved;
        Styles.Add(new SearchStyles());
        add = SearchControls.Button("Add folder", "primary", AddAsync);
        sort.Classes.Add("ghost");
        sort.Click += (_, _) => { ascending = !ascending; Render(); };
        error.IsVisible = false;
        StackPanel content = new() { Spacing = 8 };
        layer = new(content);
        processing = new(client, revealFolder);
        content.Children.Add(SearchControls.Toolbar("Indexed folders and apps", add));
        content.Children.Add(error);
        content.Children.Add(Row(sort, SearchControls.Text("Location", "search-column"),
            SearchControls.Text("Coverage", "search-column"), SearchControls.Text("Actions", "search-column")));
        content.Children.Add(rows);
        content.Children.Add(conversations);
        content.Children.Add(processing);
        Content = layer;
        // The first Render shows the empty placeholder. The feed is created last, so its callbacks
        // find every control already built.
        Render();
        feed = new(client, list => { catalog = list; Render(); }, Show);
    }
    /// <summary>
    /// Registrations marked Draft never appear in either list.
    /// </summary>
    IEnumerable<SourceSnapshot> Visible => catalog.Sources.Where(source => !source.Registration.Draft);
    public ValueTask DisposeAsync() => new(disposing ??= DisposeCoreAsync());
    async Task DisposeCoreAsync() {
        // Cancel comes first so in-flight actions end quietly and PerformAsync skips its final
        // Render.
        await lifetime.CancelAsync();
        await feed.DisposeAsync();
        await processing.DisposeAsync();
        lifetime.Dispose();
    }
    Task RefreshAsync() => feed.RefreshAsync();
    void Render() {
        sort.Content = "Name " + (ascending ? "↑" : "↓");
        add.IsEnabled = !busy;
        rows.Children.Clear();
        // This lazy query is enumerated twice, once per kind, so both sections share the chosen
        // name order.
        IEnumerable<SourceSnapshot> sources = ascending
            ? Visible.OrderBy(source => source.Registration.Name, StringComparer.OrdinalIgnoreCase)
            : Visible.OrderByDescending(source => source.Registration.Name, StringComparer.OrdinalIgnoreCase);
        foreach (SourceSnapshot source in sources.Where(source => source.Registration.Kind == RegisteredSourceKind.Folder))
            rows.Children.Add(SourceRow(source));
        // Only the folder section gets a placeholder. An empty conversations section stays blank,
        // with no heading.
        if (rows.Children.Count == 0)
            rows.Children.Add(SearchControls.Text("No indexed sources. Add a folder to begin.", "search-note"));

        conversations.Children.Clear();
        foreach (SourceSnapshot source in sources.Where(source => source.Registration.Kind == RegisteredSourceKind.Conversations))
            conversations.Children.Add(SourceRow(source));
        if (conversations.Children.Count > 0)
            conversations.Children.Insert(0, SearchControls.Text("Conversations", "search-heading"));
    }
    public static IEnumerable<string> CoverageText(SourceSnapshot source) {
        // Folders count remaining files: Total 120 and Indexed 100 gives "Indexing, 20 files
        // left", using current-culture grouping such as 1,234. Other kinds show a truncated
        // percentage: 50 of 200 gives 50*100/200 = 25, so "Indexing · 25%". A zero Total avoids
        // dividing by zero.
        if (IndexingStatus.IsIndexing(source)) yield return source.Progress is null ? "Indexing"
            : source.Registration.Kind == RegisteredSourceKind.Folder
                ? source.Progress.Total - source.Progress.Indexed is 1 ? "Indexing, 1 file left"
                : string.Create(System.Globalization.CultureInfo.CurrentCulture,
                    $"Indexing, {source.Progress.Total - source.Progress.Indexed:N0} files left")
                : source.Progress.Total == 0 ? "Indexing"
                : $"Indexing · {source.Progress.Indexed * 100 / source.Progress.Total}%";
        // Each distinct reason is listed once, and a null reason reads "Unavailable".
        foreach (string state in source.Coverage.Where(item => item.State == CoverageState.Unavailable)
            .Select(item => item.Reason ?? "Unavailable").Distinct(StringComparer.Ordinal)) yield return state;
        if (source.FailedItems > 0) yield return source.FailedItems == 1 ? "1 item couldn't be indexed"
            : $"{source.FailedItems} items couldn't be indexed";
        // All returns true for an empty coverage list, so a source with no coverage items also
        // reports "Up to date".
        if (source.Coverage.All(item => item.State == CoverageState.Indexed)) yield return "Up to date";
    }
    Control SourceRow(SourceSnapshot source) {
        SourceRegistration registration = source.Registration;
        StackPanel coverage = new();
        foreach (string state in CoverageText(source))
            coverage.Children.Add(new TextBlock { Text = state });
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Every kind can be edited, but only folders get a Remove button.
        Button edit = SearchControls.Button("Edit", "outline", () => { Open(source, false); return Task.CompletedTask; });
        edit.IsEnabled = !busy;
        // Naming the button after its source lets assistive tools tell the rows apart.
        AutomationProperties.SetName(edit, "Edit " + registration.Name);
        actions.Children.Add(edit);
        if (registration.Kind == RegisteredSourceKind.Folder) {
            Button remove = SearchControls.Button("Remove", "outline", () => RemoveAsync(source));
            remove.IsEnabled = !busy;
            AutomationProperties.SetName(remove, "Remove " + registration.Name);
            actions.Children.Add(remove);
        }
        Border row = new() {
            Child = Row(new TextBlock { Text = registration.Name },
            new TextBlock { Text = registration.RootPath ?? registration.Application }, coverage, actions)
        };
        row.Classes.Add("search-row-line");
        return row;
    }
    static Grid Row(Control name, Control location, Control coverage, Control actions) {
        // The header row is built with this same method, so its columns line up with the data
        // rows.
        Grid grid = new() { ColumnDefinitions = new("2*,3*,3*,Auto") };
        grid.Classes.Add("search-row");
        Control[] controls = [name, location, coverage, actions];
        for (int column = 0; column < controls.Length; column++) {
            Grid.SetColumn(controls[column], column);
            grid.Children.Add(controls[column]);
        }
        return grid;
    }
    Task AddAsync() => PerformAsync(async () => {
        // A blank registration is saved before the editor opens, so the editor starts from the
        // revision the server returns.
        SourceRegistration registration = new(Guid.NewGuid(), string.Empty, RegisteredSourceKind.Folder,
            null, null, new([], []), true);
        StorageReply<SourceRevision> saved = await client.SaveAsync(new SourceChange(Guid.NewGuid(), registration,
            null, new([], [])), lifetime.Token);
        // On failure the error is shown and no editor opens.
        if (saved.Error is { } error) {
            Show(SourceEditor.Message(error));
            return;
        }
        long revision = saved.Value.Revision;
        // The snapshot is built locally with Ready availability and no coverage, because nothing
        // is indexed yet.
        Open(new(registration, revision, SourceAvailability.Ready, null, Array.Empty<SourceCoverage>(),
            Array.Empty<SourceView>()), true);
    });
    void Open(SourceSnapshot source, bool isNew) {
        // When the editor finishes, the layer closes and the feed refreshes so the list reflects
        // the change. The layer also receives the editor's CancelAsync.
        SourceEditor editor = new(source, isNew, client, layer, selectDirectory, saved, async () => {
            layer.Close();
            await RefreshAsync();
        }, lifetime.Token);
        layer.Open(editor, editor.CancelAsync);
    }
    async Task RemoveAsync(SourceSnapshot source) {
        // This early check avoids asking for confirmation during another operation. PerformAsync
        // checks again because busy can change while the dialog awaits.
        if (busy) return;
        if (!await layer.ConfirmAsync("Remove source?", "Remove " + source.Registration.Name +
            " and its sole-owned indexed content? Original files remain on disk.", "Remove")) return;
        await PerformAsync(async () => {
            // Removal names the snapshot's revision and uses a fresh id for the request.
            if ((await client.RemoveAsync(Guid.NewGuid(),
                new(source.Registration.SourceId, source.Revision), lifetime.Token)).Error is { } error) { Show(SourceEditor.Message(error)); return; }
            saved("Source removed");
            await RefreshAsync();
        });
    }
    async Task PerformAsync(Func<Task> action) {
        if (busy) return;
        busy = true;
        // Clears any old error, and the Render disables the action buttons while the work runs.
        Show(null);
        Render();
        try { await action(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (OperationCanceledException) { Show("The source operation did not complete."); }
        catch (Exception exception) when (exception is IOException or InvalidOperationException) { Show(exception.Message); }
        finally {
            busy = false;
            // After disposal the controls are not redrawn.
            if (!lifetime.IsCancellationRequested) Render();
        }
    }
    void Show(string? message) {
        // A null message hides the error text.
        error.Text = message;
        error.IsVisible = message is not null;
    }
}
