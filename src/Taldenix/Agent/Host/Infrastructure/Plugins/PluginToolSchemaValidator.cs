/*
 * Checks tool schemas for the host. Build rejects anything that is not an object or boolean and
 * checks the definition against the meta-schema of its declared dialect, defaulting to 2020-12. It
 * then builds the schema with a fetch hook that always throws and walks every subschema to confirm
 * that each reference resolved inside the definition itself. Validate only builds. Evaluate builds
 * and then tests an instance. Library, argument and format errors surface as InvalidDataException.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core.Plugins;
using Json.Schema;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

/// <summary>Validates the bundled tool-schema subset supported by the host.</summary>
public sealed class PluginToolSchemaValidator : IPluginToolSchemaValidator
{
    /// <summary>
    /// The built schema is discarded; a definition is accepted when Build returns without throwing.
    /// </summary>
    public void Validate(JsonElement definition, CancellationToken cancellationToken = default) => Build(definition, cancellationToken);

    public bool Evaluate(JsonElement definition, JsonElement instance, CancellationToken cancellationToken = default)
    {
        var schema = Build(definition, cancellationToken);
        // An undefined element, such as a default JsonElement, counts as not matching instead of
        // being evaluated.
        if (instance.ValueKind == JsonValueKind.Undefined) return false;
        var result = schema.Evaluate(instance, new() { OutputFormat = OutputFormat.Flag });
        // Evaluation does not take the token, so cancellation is rechecked once it finishes.
        cancellationToken.ThrowIfCancellationRequested();
        return result.IsValid;
    }

    private static JsonSchema Build(JsonElement definition, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (definition.ValueKind is not JsonValueKind.Object and not JsonValueKind.True and not JsonValueKind.False)
            throw new InvalidDataException("A tool schema must be a JSON Schema object or boolean.");
        try
        {
            // Any attempt to fetch a document that is not part of this definition throws, so
            // references cannot reach outside the bundled schema.
            var options = new BuildOptions
            {
                Dialect = Dialect.Draft202012,
                SchemaRegistry = new() { Fetch = (uri, _) => throw new InvalidDataException($"Schema document is not bundled in this tool schema: {uri}") },
                DialectRegistry = new(),
                VocabularyRegistry = new()
            };
            // Runs before the build, so a structurally wrong definition is reported with the
            // meta-schema's error list.
            ValidateMetaSchema(definition);
            var schema = JsonSchema.Build(definition, options);
            // This is an iterative walk. A reference-identity seen set makes cyclic references,
            // such as a subschema that refers to itself, stop after one visit.
            var stack = new Stack<JsonSchemaNode>();
            var seen = new HashSet<JsonSchemaNode>(ReferenceEqualityComparer.Instance);
            stack.Push(schema.Root);
            while (stack.TryPop(out var node))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!seen.Add(node)) continue;
                foreach (var keyword in node.Keywords)
                {
                    if (keyword.Handler.Name is "$ref" or "$dynamicRef" or "$recursiveRef")
                    {
                        // A reference keyword with no subschemas was not linked by the builder. A
                        // plain $ref is then an error. A dynamic or recursive ref is retried by
                        // building a throwaway schema that holds only a $ref to the same target,
                        // resolved against the node's base URI, and the targets it finds are
                        // queued.
                        if (keyword.Subschemas.Length == 0)
                        {
                            if (keyword.Handler.Name == "$ref") throw Unresolved(keyword);
                            var uri = new Uri(node.BaseUri, keyword.RawValue.GetString()!);
                            var reference = JsonSchema.Build(JsonSerializer.SerializeToElement(new Dictionary<string, string> { ["$ref"] = uri.AbsoluteUri }), options).Root.Keywords!
                                .Single(item => item.Handler.Name == "$ref");
                            if (reference.Subschemas.Length == 0) throw Unresolved(keyword);
                            foreach (var subschema in reference.Subschemas) stack.Push(subschema);
                        }
                    }
                    // Every keyword's subschemas are queued, including the targets of resolved
                    // references, so referenced schemas are checked too.
                    foreach (var subschema in keyword.Subschemas) stack.Push(subschema);
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            return schema;
        }
        catch (Exception exception) when (exception is JsonSchemaException or ArgumentException or FormatException)
        {
            // Only library, argument and format errors are wrapped here; cancellation and the
            // InvalidDataExceptions raised above pass through unchanged.
            throw new InvalidDataException("Invalid tool schema: " + exception.Message, exception);
        }
    }

    private static void ValidateMetaSchema(JsonElement definition)
    {
        var meta = MetaSchemas.Draft202012;
        if (definition.ValueKind == JsonValueKind.Object && definition.TryGetProperty("$schema", out var dialect))
        {
            if (dialect.ValueKind != JsonValueKind.String) throw new InvalidDataException("$schema must be a dialect URI string.");
            // A trailing '#' is trimmed so dialect URIs match with or without an empty fragment.
            // Any dialect not listed is rejected.
            meta = dialect.GetString()!.TrimEnd('#') switch
            {
                "http://json-schema.org/draft-06/schema" => MetaSchemas.Draft6,
                "http://json-schema.org/draft-07/schema" => MetaSchemas.Draft7,
                "https://json-schema.org/draft/2019-09/schema" => MetaSchemas.Draft201909,
                "https://json-schema.org/draft/2020-12/schema" => MetaSchemas.Draft202012,
                var unsupported => throw new InvalidDataException("Unsupported tool schema dialect: " + unsupported)
            };
        }
        // List output keeps every error, and the serialized result is placed in the exception
        // message.
        var result = meta.Evaluate(definition, new() { OutputFormat = OutputFormat.List });
        if (!result.IsValid) throw new InvalidDataException("Tool schema does not satisfy its dialect meta-schema: " + JsonSerializer.Serialize(result));
    }

    private static InvalidDataException Unresolved(KeywordData keyword) =>
        new("Unresolved " + keyword.Handler.Name + ": " + keyword.RawValue.GetRawText());
}
