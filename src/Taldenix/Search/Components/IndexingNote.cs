using Avalonia.Controls;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using System.Threading.Tasks;

namespace Taldenix.Search.Components;

// The inline notice shown only while a source is being indexed, so people don't mistake
// the wait for a hang. Hidden again when indexing ends or the feed reports an error.
public sealed class IndexingNote : UserControl, IAsyncDisposable
    {
    internal const string Text = "Search indexing is running, so this can take longer than usual.";
    private readonly SourceCatalogFeed feed;
    public IndexingNote(SearchClient client)
        {
        Styles.Add(new SearchStyles());
        Content = SearchControls.Text(Text, "search-indexing-note");
        // Starts hidden until the first catalog arrives, so nothing flashes before the state is
        // known.
        IsVisible = false;
        feed = new SourceCatalogFeed(
            client,
            catalog => IsVisible =
                IndexingStatus.Describe(catalog) is not null,
            _ => IsVisible = false);
        }
    public ValueTask DisposeAsync() => feed.DisposeAsync();
    }
