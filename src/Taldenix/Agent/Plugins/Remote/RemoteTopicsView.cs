/*
 * Reads the declared message topics once on load and lists each with its description. Each
 * publisher adds a detail line with plugin id, schema and lifetime, and an empty list shows a
 * status line instead.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

internal sealed class RemoteTopicsView : RemoteOwnerView
{
    public RemoteTopicsView(RemoteServices services, IPluginUi ui) : base(services, ui)
    {
    }
    protected override async Task LoadAsync()
    {
        var topics = await RequestAsync<RemoteTopics>("topics.read", RemoteEmpty.Value, "topics").ConfigureAwait(true);
        // A null reply leaves the current body untouched.
        if (topics == null) return;
        Body.Children.Clear();

        foreach (var topic in topics.Topics)
        {
            var lines = RemoteLayout.Lines(topic.Name, topic.Description);
            foreach (var publisher in topic.Publishers)
                lines.Children.Add(RemoteLayout.Detail(
                    $"{publisher.PluginId} · {publisher.Schema} · {publisher.Lifetime}" + (publisher.Conflict != null ? " · " + publisher.Conflict : string.Empty)));
            Body.Children.Add(RemoteLayout.ListItem(PanelParts.FlatRow(lines), lines));
        }

        if (topics.Topics.Count == 0) Body.Children.Add(PanelParts.Status("No message topic is declared."));
    }
}
