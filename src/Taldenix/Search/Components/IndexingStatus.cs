/*
 * Shows a progress bar and a short count while any non-draft source has coverage in the Indexing
 * state, and hides itself otherwise or when the feed reports an error. A SourceCatalogFeed created
 * in the constructor hands each catalog to Show, which runs the pure Describe and pushes its
 * result into the bar, label, tooltip and accessible name. Describe prefers directory sources and
 * sums their file progress; only when no directory is building does it sum record progress over
 * all building sources. Disposing the control disposes the feed.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Taldenix.Search.Components;

// The persistent “indexing” note. Whenever any source is building, it shows for as long
// as the build runs — progress bar plus a number, tooltip with the full line — and hides
// when the build completes.
public sealed class IndexingStatus : UserControl, IAsyncDisposable
    {
    private readonly SourceCatalogFeed feed;
    private readonly ProgressBar bar;
    private readonly TextBlock label;

    public IndexingStatus(SearchClient client)
        {
        bar = new ProgressBar { Minimum = 0, Maximum = 100 };
        label = SearchControls.Text(string.Empty, "search-indexing-label");
        Styles.Add(new SearchStyles());
        Content = new StackPanel { Classes = { "search-indexing" }, Children = { bar, label } };
        IsVisible = false;
        // The error callback only hides the control, so the bar and label keep their last values
        // until the next catalog arrives.
        feed = new SourceCatalogFeed(client, Show, _ => IsVisible = false);
        }

    public ValueTask DisposeAsync() => feed.DisposeAsync();

    // Pure rendering result, unit-tested directly.
    internal sealed record Indexing(string Label, double? Percent, string Line);

    // Pure: whether a source is currently building.
    internal static bool IsIndexing(SourceSnapshot source) =>
        source.Coverage.Any(item => item.State == CoverageState.Indexing);

    // Pure: one notice per refresh. Directory sources count files; when none are building,
    // the remaining sources count records.
    internal static Indexing? Describe(SourceList catalog)
        {
        // Draft registrations are skipped even while indexing, so a lone draft keeps the note
        // hidden.
        var building = catalog.Sources.Where(s => !s.Registration.Draft && IsIndexing(s)).ToArray();
        if (building.Length == 0)
            return null;

        var directories = building.Where(s => s.Registration.Kind == RegisteredSourceKind.Directory).ToArray();
        var hasPlugins = building.Any(s => s.Registration.Kind == RegisteredSourceKind.Plugin);

        SourceSnapshot[] counted;
        string what, unit;
        if (directories.Length != 0)
            {
            counted = directories;
            // Building plugins are named in the line here, but only directory progress is summed.
            what = hasPlugins ? "files and sessions" : "files";
            unit = "files";
            }
        else
            {
            counted = building;
            what = "sessions";
            unit = "records";
            }

        // Sources without progress drop out of both sums rather than counting as zero.
        var progresses = counted.Select(s => s.Progress).OfType<SourceProgress>().ToArray();
        long indexed = progresses.Sum(p => p.Indexed);
        long total = progresses.Sum(p => p.Total);
        var line = "Indexing " + what + " for search";

        // A zero total gives no percent, which makes the bar indeterminate. Example: 250 indexed
        // of 1000 gives "750 left" and Percent 25.
        if (total != 0)
            {
            var culture = CultureInfo.CurrentCulture;
            return new Indexing(
                string.Create(culture, $"{total - indexed:N0} left"),
                indexed * 100d / total,
                string.Create(culture, $"{line}, {total - indexed:N0} of {total:N0} {unit} left"));
            }

        return new Indexing("Indexing", null, line);
        }

    private void Show(SourceList catalog)
        {
        var indexing = Describe(catalog);
        IsVisible = indexing is not null;
        if (indexing is null)
            return;

        bar.IsIndeterminate = indexing.Percent is null;
        bar.Value = indexing.Percent ?? 0;
        label.Text = indexing.Label;
        // The full line goes to both the tooltip and the accessible name, since the label shows
        // only the count.
        ToolTip.SetTip(this, indexing.Line);
        AutomationProperties.SetName(this, indexing.Line);
        }
    }
