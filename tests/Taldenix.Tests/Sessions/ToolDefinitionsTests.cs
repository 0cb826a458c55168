/*
 * Checks what CoreToolCatalog offers a run of its two host tools, which share one schema.
 * AgentDefinitions gives what the model receives, and AvailableTools gives what the run lists. The
 * schema has descriptions on the root, on a property and on an array item, so the tests can see
 * which descriptions survive.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;
using Xunit;

namespace Taldenix.Tests.Sessions;

// What a run offers the model of the host's own tools.
public sealed class ToolDefinitionsTests
{
    private static readonly JsonElement Schema = JsonDocument.Parse("""
        {"type":"object","description":"root",
         "properties":{"path":{"type":"string","description":"a file"},
                       "edits":{"type":"array","items":{"type":"object","description":"one edit",
                                "properties":{"text":{"type":"string","description":"new text"}}}}}}
        """).RootElement;

    /// <summary>
    /// write is declared before ask, so sorting by name gives a different order from declaration.
    /// </summary>
    private static readonly CoreToolCatalog Catalog = new(
    [
        new CoreToolDescriptor("write", "Writes a file.", Schema, ToolEffect.Write, false, default),
        new CoreToolDescriptor("ask", "Asks the user.", Schema, ToolEffect.Read, true, default),
    ]);

    [Fact]
    public void CoreToolsGoOutInNameOrderWithPropertyDescriptionsLeftOut()
    {
        var definitions = Catalog.AgentDefinitions(plugins: null, managed: false);

        // The definitions are sorted by name, so ask comes first and definitions[1] is write.
        Assert.Equal(["ask", "write"], definitions.Select(tool => tool.Name));
        var sent = definitions[1].InputSchema;
        // The root's description is kept.
        Assert.Equal("root", sent.GetProperty("description").GetString());
        var properties = sent.GetProperty("properties");
        // A property's own description is removed.
        Assert.False(properties.GetProperty("path").TryGetProperty("description", out _));
        var item = properties.GetProperty("edits").GetProperty("items");
        // The object under items is not itself a property, so its description stays, while the
        // property inside it loses its own.
        Assert.Equal("one edit", item.GetProperty("description").GetString());
        Assert.False(item.GetProperty("properties").GetProperty("text").TryGetProperty("description", out _));
        // The catalog's own schema keeps every description.
        Assert.Equal("a file", Schema.GetProperty("properties").GetProperty("path").GetProperty("description").GetString());
    }

    [Fact]
    public void AvailableToolsAreNoneWithoutHostToolsAndCoreToolsCarryNoPlugin()
    {
        // With hostTools false nothing is offered, even though the catalog holds two tools.
        Assert.Empty(Catalog.AvailableTools(plugins: null, hostTools: false));

        var available = Catalog.AvailableTools(plugins: null, hostTools: true);

        // Listed in name order, the same order as the model's definitions.
        Assert.Equal(["ask", "write"], available.Select(tool => tool.ProviderName));
        // A null plugin id is what marks a built-in tool to the run's parameter section.
        Assert.All(available, tool => Assert.Null(tool.PluginId));
        Assert.Equal((ToolEffect.Write, "Writes a file."), (available[1].Effect, available[1].Description));
    }
}
