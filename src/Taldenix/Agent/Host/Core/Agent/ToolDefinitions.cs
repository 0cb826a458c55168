/*
 * Builds the two tool lists given to an agent run: AvailableTools describes what can be invoked,
 * and AgentDefinitions gives the model-facing definitions with input schemas. In both lists, core
 * catalog tools come first, sorted by ordinal name, followed by plugin tools in the snapshot's own
 * order. SentSchema copies a JSON Schema and removes "description" from each property schema it
 * reaches by recursing through "properties" and the subschema keywords. Root and composite
 * descriptions stay.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Agent;

internal static class ToolDefinitions
{
    internal static IReadOnlyList<AvailableAgentTool> AvailableTools(
        this CoreToolCatalog catalog,
        PluginToolRunSnapshot? plugins,
        bool hostTools)
    {
        // With host tools off the list is empty, so plugin tools are withheld as well.
        if (!hostTools)
        {
            return [];
        }

        var tools = new List<AvailableAgentTool>();
        // Core entries reuse the name as ToolId and leave the plugin and source fields null.
        tools.AddRange(catalog.Tools
            .OrderBy(tool => tool.Name, StringComparer.Ordinal)
            .Select(tool => new AvailableAgentTool(
                tool.Name,
                PluginId: null!,
                GenerationId: null,
                ToolId: tool.Name,
                SourceId: null!,
                SourceKey: null!,
                Description: tool.Description,
                Effect: tool.Effect)));
        // A null snapshot adds nothing.
        tools.AddRange(plugins?.AvailableTools ?? []);
        return tools;
    }

    internal static IReadOnlyList<LlmAgentToolDefinition> AgentDefinitions(
        this CoreToolCatalog catalog,
        PluginToolRunSnapshot? plugins,
        bool managed)
    {
        var definitions = new List<LlmAgentToolDefinition>();
        definitions.AddRange(catalog.Tools
            .OrderBy(tool => tool.Name, StringComparer.Ordinal)
            .Select(tool => new LlmAgentToolDefinition
            {
                Name = tool.Name,
                Description = tool.Description,
                InputSchema = SentSchema(tool.InputSchema)
            }));
        // Plugin tools marked RuntimeTool keep their schema untouched. Sequential execution is
        // requested only when managed is true; otherwise it is false whatever the tool asks.
        definitions.AddRange((plugins?.Advertised ?? [])
            .Select(tool => new LlmAgentToolDefinition
            {
                Name = tool.Name,
                Description = tool.Description,
                InputSchema = tool.RuntimeTool
                    ? tool.InputSchema
                    : SentSchema(tool.InputSchema),
                RequiresSequentialExecution = managed && tool.RequiresSequentialExecution,
                ProtectedResults = tool.ProtectedResults
            }));
        return definitions;
    }

    internal static JsonElement SentSchema(JsonElement schema)
    {
        // Round-tripping through raw text gives Strip a mutable copy, so the caller's element is
        // unchanged.
        var node = JsonNode.Parse(schema.GetRawText())!;
        Strip(node, property: false);
        return JsonSerializer.SerializeToElement(node);
    }

    /// <summary>
    /// The property flag is true only for the direct values of a "properties" map. For example, in
    /// {"description":"r","properties":{"a":{"description":"x"}}}, "r" stays and "x" is removed.
    /// </summary>
    private static void Strip(JsonNode node, bool property)
    {
        // Boolean schemas such as true and other non-object nodes have nothing to strip.
        if (node is not JsonObject schema)
        {
            return;
        }
        if (property)
        {
            schema.Remove("description");
        }
        if (schema["properties"] is JsonObject properties)
        {
            foreach (var child in properties)
            {
                Strip(child.Value!, property: true);
            }
        }

        // These keywords hold either a subschema, an array of subschemas, or a map of names to
        // subschemas.
        string[] each =
        [
            "items",
            "prefixItems",
            "additionalProperties",
            "patternProperties",
            "oneOf",
            "anyOf",
            "allOf",
            "not",
            "if",
            "then",
            "else",
            "contains",
            "propertyNames",
            "dependentSchemas",
            "unevaluatedItems",
            "unevaluatedProperties",
            "$defs",
            "definitions"
        ];
        foreach (var keyword in each)
        {
            var value = schema[keyword];
            if (value is JsonArray list)
            {
                foreach (var child in list)
                {
                    Strip(child!, property: false);
                }
            }
            else if (value is JsonObject members)
            {
                // These four keywords map names to schemas, so each member is recursed into. The
                // other object-valued keywords, such as "items" or "not", are themselves a single
                // schema.
                var schemas = keyword is "patternProperties"
                    or "dependentSchemas"
                    or "$defs"
                    or "definitions";
                if (schemas)
                {
                    foreach (var child in members)
                    {
                        Strip(child.Value!, property: false);
                    }
                }
                else
                {
                    Strip(members, property: false);
                }
            }
        }
    }
}
