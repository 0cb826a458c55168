/*
 * Shows every message bus topic declared by the loaded plugins and extensions as a table that
 * refreshes in place. ReadAsync takes a single publication snapshot, flattens it through
 * BusCatalog into Topic records and resolves each publisher to its display name. Render switches
 * between the empty notice and the header, then passes the list to KeyedViews. KeyedViews lays out
 * rows keyed by topic name and fills each one with Fill. Both Fill and Row use Place, so the order
 * of the cells must match the Columns widths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

/// <summary>
/// Lists every message bus topic the loaded plugins and extensions declare, with its publishers,
/// description, schema and lifetime.
/// </summary>
public sealed class TopicsPage : Watching<TopicsPage.Shown>
{
    /// <summary>
    /// A shared static instance, so each declared JSON schema is serialized as readable multi-line
    /// text.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Five widths, one for each cell that Place lays out. The header and the rows share this
    /// string so their columns line up.
    /// </summary>
    private const string Columns = "1.2*,*,1.6*,0.8*,Auto";

    private readonly PluginPublicationState publication;
    private readonly KeyedViews<string, Topic, Grid> topics;
    private readonly TextBlock empty = Forms.Text("No plugin or extension declares a message bus topic.", "settings-empty");
    private readonly Grid head = Row(Forms.Text("Topic"), Forms.Text("Publishers"), Forms.Text("Description"), Forms.Text("Schema"), Forms.Text("Lifetime"));
    private readonly StackPanel rows = new();

    public TopicsPage(PluginPublicationState publication)
    {
        this.publication = publication;
        head.Classes.Add("bus-topic-head");
        // Rows are keyed by topic name. The second delegate builds a new row, and Fill is passed
        // third so an existing row can be refreshed with updated data.
        topics = new(
            static topic => topic.Relative,
            static topic =>
            {
                var row = new Grid { ColumnDefinitions = new(Columns), Classes = { "bus-topic" } };
                Fill(row, topic);
                return row;
            },
            Fill);

        Content = new StackPanel { Classes = { "bus-topics" }, Children = { empty, head, rows } };
    }

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        // Two captures joined later would be torn across a reload; one captures it whole.
        var snapshot = await publication.GetSnapshotAsync(cancellationToken);
        var names = snapshot.Generations;
        // Falls back to the raw plugin identifier when the snapshot holds no generation for it.
        string Publisher(string plugin)
            => names.TryGetValue(plugin, out var generation) ? generation.Settings.Definition.PluginDisplayName : plugin;

        // Description, schema name and lifetime come from the first publisher only. Schemas keeps
        // only publishers that declared a JsonSchema.
        return new Shown(new(BusCatalog.From(snapshot).Select(entry =>
        {
            // Each catalog entry is taken to have at least one publisher.
            var first = entry.Publishers[0].Item2;
            return new Topic(
                entry.Relative,
                string.Join(", ", entry.Publishers.Select(item => Publisher(item.Item1))),
                first.Description ?? string.Empty,
                entry.Conflict,
                first.Schema,
                new(entry.Publishers
                    .Where(item => item.Item2.JsonSchema is not null)
                    .Select(item => new TopicSchema(
                        Publisher(item.Item1),
                        JsonSerializer.Serialize(item.Item2.JsonSchema!.Value, Indented)))),
                (int)first.Lifetime.TotalSeconds);
        })));
    }

    protected override void Render(Shown previous, Shown current)
    {
        // These two checks are complementary, so exactly one of the notice and the header is
        // shown.
        empty.IsVisible = current.Topics.Count == 0;
        head.IsVisible = current.Topics.Count > 0;
        topics.Apply(rows.Children, current.Topics);
    }

    private static void Fill(Grid row, Topic topic)
    {
        var description = Forms.Stack(2, Forms.Text(topic.Description, "settings-note"));
        if (topic.Conflict)
        {
            description.Children.Add(Forms.Text("Conflict", "bus-topic-conflict"));
        }

        // Every publisher with its own document: answering which one declared what is the point, and
        // folding them into one string hid which field had diverged.
        Control schema = topic.Schemas.Count == 0
            ? Forms.Text(topic.Schema, "settings-note")
            : new Expander
            {
                Header = topic.Schema,
                Content = Forms.Stack(
                    4,
                    [.. topic.Schemas.SelectMany(declared => new Control[]
                    {
                        Forms.Text(declared.Publisher, "settings-note"),
                        new ScrollViewer { MaxHeight = 200, Content = new TextBlock { Text = declared.Json, Classes = { "code" } } },
                    })]),
                Classes = { "bus-topic-schema" },
            };

        // Fill also runs on rows that already exist. Without this clear, Place would append a
        // second set of cells.
        row.Children.Clear();
        Place(
            row,
            Forms.Text(topic.Relative, "bus-topic-name"),
            Forms.Text(topic.Publishers),
            description,
            schema,
            Forms.Text($"{topic.Lifetime} s", "settings-note"));
        // Names the row after its topic, so assistive tools announce which topic it is.
        AutomationProperties.SetName(row, topic.Relative);
    }

    private static Grid Row(params Control[] cells)
    {
        var row = new Grid { ColumnDefinitions = new(Columns), Classes = { "bus-topic" } };
        Place(row, cells);
        return row;
    }

    private static void Place(Grid row, params Control[] cells)
    {
        // The argument position becomes the column index. For example, the third cell lands in the
        // 1.6* description column.
        for (var index = 0; index < cells.Length; index++)
        {
            Grid.SetColumn(cells[index], index);
            row.Children.Add(cells[index]);
        }
    }

    public sealed record Shown(ShownList<Topic> Topics);

    public sealed record Topic(
        string Relative,
        string Publishers,
        string Description,
        bool Conflict,
        string Schema,
        ShownList<TopicSchema> Schemas,
        int Lifetime);

    public sealed record TopicSchema(string Publisher, string Json);
}
