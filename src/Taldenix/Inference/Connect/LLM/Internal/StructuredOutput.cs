/*
 * Checks model output against a caller's JSON Schema and picks how strongly a provider can enforce
 * that schema. ResolveEnforcement chooses the mode from the schema root and the provider
 * capabilities, and Guidance builds prompt text that embeds the schema. Validate runs Evaluate,
 * which parses the output and compiles a copy of the schema with any false additionalProperties or
 * unevaluatedProperties removed by RemoveKeywords. Evaluate then gathers the errors by instance
 * location.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common.LLM;
using Json.Pointer;
using Json.Schema;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class StructuredOutput
{
    /// <summary>
    /// Deletes each keyword the predicate accepts at every level of an object schema, then recurses
    /// into single or array subschemas and into named-subschema maps; boolean or missing subschemas
    /// stop the recursion.
    /// </summary>
    internal static void RemoveKeywords(JsonNode node, Func<string, JsonNode, bool> remove)
    {
        if (node is not JsonObject schema) return;
        // Keys are collected with ToArray first because the object cannot be changed while it is
        // being enumerated; a keyword removed here is not descended into afterwards.
        foreach (var key in schema.Select(pair => pair.Key).Where(key => remove(key, schema[key]!)).ToArray()) schema.Remove(key);
        foreach (var keyword in SubschemaKeywords)
        {
            if (schema[keyword] is JsonArray subschemas) foreach (var subschema in subschemas) RemoveKeywords(subschema!, remove);
            else RemoveKeywords(schema[keyword]!, remove);
        }
        foreach (var keyword in NamedSubschemaKeywords)
            if (schema[keyword] is JsonObject namedSubschemas) foreach (var (_, subschema) in namedSubschemas) RemoveKeywords(subschema!, remove);
    }

    /// <summary>
    /// True only for additionalProperties or unevaluatedProperties set to false, so local checks
    /// tolerate extra members instead of failing on them.
    /// </summary>
    private static bool RefusesUndeclaredMembers(string keyword, JsonNode value) =>
        (keyword == "additionalProperties" || keyword == "unevaluatedProperties") &&
        value?.GetValueKind() is JsonValueKind.False;

    private static readonly string[] SubschemaKeywords = ["items", "prefixItems", "oneOf", "anyOf", "allOf", "not", "if", "then", "else", "contains", "propertyNames", "additionalProperties", "unevaluatedItems", "unevaluatedProperties"];
    private static readonly string[] NamedSubschemaKeywords = ["properties", "patternProperties", "dependentSchemas", "$defs", "definitions"];

    /// <summary>
    /// Schemas whose root is not type "object" are only checked locally; otherwise full JSON Schema
    /// support is preferred over plain JSON object mode.
    /// </summary>
    public static LlmStructuredOutputEnforcement ResolveEnforcement(
        LlmStructuredOutputRequest request,
        LlmProviderCapabilities capabilities) =>
        !HasObjectRoot(request.Schema) ? LlmStructuredOutputEnforcement.LocalValidationOnly :
        capabilities.SupportsJsonSchema == Common.InferenceSupport.Supported ? LlmStructuredOutputEnforcement.ProviderJsonSchema :
        capabilities.SupportsJsonObject == Common.InferenceSupport.Supported ? LlmStructuredOutputEnforcement.ProviderJsonObject :
        LlmStructuredOutputEnforcement.LocalValidationOnly;

    private static bool HasObjectRoot(JsonElement schema) =>
        schema.ValueKind == JsonValueKind.Object &&
        schema.TryGetProperty("type", out var typeElement) &&
        typeElement.ValueKind == JsonValueKind.String &&
        typeElement.GetString() == "object";

    internal static string Guidance(JsonElement schema) =>
        "Return the final answer as exactly one JSON value that satisfies this JSON Schema, with no Markdown fence or other text.\n" +
        schema.GetRawText();

    /// <summary>
    /// Checked is false when the schema could not be compiled or applied; Instance is default when
    /// the text was not JSON.
    /// </summary>
    internal sealed record Evaluation(bool Checked, IReadOnlyList<string> Errors, JsonElement Instance);
    internal static Evaluation Evaluate(JsonElement schema, string json)
    {
        JsonElement instance;
        try
        {
            using var document = JsonDocument.Parse(json);
            // Cloned so the element outlives the disposed document.
            instance = document.RootElement.Clone();
        }
        catch (JsonException exception) { return new(true, ["not valid JSON: " + exception.Message], default); }

        JsonSchema compiled;
        try
        {
            var schemaNode = JsonNode.Parse(schema.GetRawText());
            RemoveKeywords(schemaNode!, RefusesUndeclaredMembers);
            // Fetch throws for any external reference, so a schema that needs one reports Checked
            // false rather than loading it.
            compiled = JsonSchema.FromText(schemaNode?.ToJsonString() ?? schema.GetRawText(), new BuildOptions
            {
                SchemaRegistry = new SchemaRegistry { Fetch = (uri, _) => throw new JsonSchemaException($"Schema '{uri}' is not available locally.") },
                Dialect = BuildOptions.Default.Dialect,
                DialectRegistry = BuildOptions.Default.DialectRegistry,
                VocabularyRegistry = BuildOptions.Default.VocabularyRegistry
            });
        }
        catch (Exception exception) when (exception is JsonException or JsonSchemaException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return new(false, ["could not be checked: " + exception.Message], instance);
        }

        EvaluationResults results;
        try { results = compiled.Evaluate(instance, new EvaluationOptions { OutputFormat = OutputFormat.List }); }
        catch (Exception exception) when (exception is JsonException or JsonSchemaException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return new(false, ["could not be checked: " + exception.Message], instance);
        }

        if (results.IsValid) return new(true, [], instance);

        var errors = new List<string>();
        // The root result is read along with its details so top-level errors appear too; for
        // example, a wrong value at member a gives an error starting "/a: ", and a root error
        // starts with "/".
        foreach (var result in (results.Details ?? []).Prepend(results))
            if (result.Errors is not null)
                foreach (var (key, message) in result.Errors)
                {
                    var location = result.InstanceLocation.ToString();
                    errors.Add((location.Length == 0 ? "/" : location) + ": " + message);
                }
        return new(true, errors, instance);
    }

    public static LlmStructuredOutputValidation Validate(
        string text,
        LlmStructuredOutputRequest request,
        LlmStructuredOutputEnforcement enforcement)
    {
        var result = Evaluate(request.Schema, text);
        // Invalid JSON counts as checked with one error, so it is never reported valid.
        return new LlmStructuredOutputValidation(enforcement, result.Checked, result.Checked && result.Errors.Count == 0, result.Errors);
    }
}
