/*
 * Loads and validates the workflow help JSON that a plugin assembly embeds. Read pulls the
 * manifest resource as UTF-8 text, and Parse turns it into summaries keyed by tool id, scenario
 * examples and a list of detail codes. Parse rejects anything outside the expected shape with
 * InvalidDataException, using the helpers Object, Array, Required and Text to check each element's
 * kind, allowed property names and non-empty strings. Malformed JSON is reported as
 * InvalidDataException too, so callers handle one exception type.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// Each plugin generation's <c>workflow-help.json</c>, embedded in its control assembly. It holds
/// per-tool help summaries, scenario examples, and the codes that have detailed paragraphs.
/// </summary>
public sealed class WorkflowHelpContent
{
    public const string ResourceName = "workflow-help.json";

    /// <summary>
    /// Parse rejects any example whose scenario is not one of these, compared ordinally.
    /// </summary>
    private static readonly string[] Scenarios = ["S1", "S2", "S3", "S5"];

    private WorkflowHelpContent(
        IReadOnlyDictionary<string, string> summaries,
        IReadOnlyList<WorkflowExample> examples,
        IReadOnlyList<string> codes)
    {
        Summaries = summaries;
        Examples = examples;
        Codes = codes;
    }

    /// <summary>Help-index summary keyed by stable tool id.</summary>
    public IReadOnlyDictionary<string, string> Summaries { get; }

    /// <summary>Documented scenarios in authored order.</summary>
    public IReadOnlyList<WorkflowExample> Examples { get; }

    /// <summary>Codes that have detailed paragraphs, in authored order.</summary>
    public IReadOnlyList<string> Codes { get; }

    /// <summary>
    /// Looks the resource up by the exact name ResourceName and throws InvalidOperationException,
    /// naming the assembly, when the lookup yields no stream.
    /// </summary>
    internal static string Read(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        using Stream stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                assembly.GetName().Name + " embeds no " + ResourceName + " resource.");
        using StreamReader reader = new(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Parses and validates the document. Only code-level names are fixed: known properties,
    /// known scenarios, known codes, and no code listed twice. The wording is tunable data.
    /// </summary>
    public static WorkflowHelpContent Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // The root may hold only tools, examples and codes, and the Required calls below make
            // each of the three mandatory.
            JsonElement root = Object(document.RootElement, "content", "tools", "examples", "codes");
            Dictionary<string, string> summaries = new(StringComparer.Ordinal);
            JsonElement toolsObject = Object(Required(root, "tools"), "tools");
            foreach (JsonProperty entry in toolsObject.EnumerateObject())
            {
                // JsonDocument keeps repeated property names, so TryAdd failing on a second entry
                // for the same tool id makes it throw instead of overwriting; an empty name
                // short-circuits before Text, otherwise Text validates the summary before TryAdd
                // runs.
                if (entry.Name.Length == 0 || !summaries.TryAdd(
                    entry.Name,
                    Text(entry.Value, "tools." + entry.Name)))
                {
                    throw new InvalidDataException(
                        "The tools object names '" + entry.Name + "' twice or with an empty id.");
                }
            }

            List<WorkflowExample> examples = [];
            foreach (JsonElement element in Array(Required(root, "examples"), "examples"))
            {
                // The return value is discarded; the call only checks that the example is an
                // object with no unknown properties.
                Object(element, "example", "scenario", "title", "steps");
                string scenario = Text(Required(element, "scenario"), "scenario");
                if (!Scenarios.Contains(scenario, StringComparer.Ordinal))
                {
                    throw new InvalidDataException(
                        "Scenario '" + scenario + "' is not S1, S2, S3 or S5.");
                }

                List<WorkflowExampleStep> steps = [];
                foreach (JsonElement step in Array(Required(element, "steps"), "steps"))
                {
                    Object(step, "step", "tool", "input", "result", "note");
                    // note is the one optional step property, but when present it must still be a
                    // non-empty string.
                    string? note = step.TryGetProperty("note", out JsonElement noteElement)
                        ? Text(noteElement, "note")
                        : null;
                    // Clone detaches input and result from the JsonDocument, which is disposed
                    // when Parse returns; the stored elements stay readable afterwards only
                    // because of this.
                    steps.Add(new WorkflowExampleStep(
                        Text(Required(step, "tool"), "tool"),
                        Required(step, "input").Clone(),
                        Required(step, "result").Clone(),
                        note));
                }

                if (steps.Count == 0)
                {
                    throw new InvalidDataException("Example '" + scenario + "' has no steps.");
                }

                examples.Add(new WorkflowExample(
                    scenario, Text(Required(element, "title"), "title"), steps));
            }

            List<string> codes = [];
            foreach (JsonElement element in Array(Required(root, "codes"), "codes"))
            {
                string code = Text(element, "codes");
                // A code counts as known only when WorkflowHelp.RecoveryFor returns non-null for
                // it.
                if (WorkflowHelp.RecoveryFor(code) == null)
                {
                    throw new InvalidDataException("Code '" + code + "' is not a known code.");
                }

                // Codes are kept in a list to preserve authored order, and a repeat throws rather
                // than being dropped.
                if (codes.Contains(code, StringComparer.Ordinal))
                {
                    throw new InvalidDataException("Code '" + code + "' is listed twice.");
                }

                codes.Add(code);
            }

            return new WorkflowHelpContent(summaries, examples, codes);
        }
        catch (JsonException exception)
        {
            // Only syntax errors are wrapped here; the shape errors thrown above are already
            // InvalidDataException and pass through unchanged.
            throw new InvalidDataException("The workflow_help content is not valid JSON.", exception);
        }
    }

    private static JsonElement Object(JsonElement element, string name, params string[] allowed)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The " + name + " must be a JSON object.");
        }

        // With no allowed names, only the object kind is checked, as for the tools object, whose
        // property names are tool ids.
        if (allowed.Length == 0)
        {
            return element;
        }

        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (!allowed.Contains(property.Name, StringComparer.Ordinal))
            {
                throw new InvalidDataException(
                    $"The {name} has the unknown property '{property.Name}'.");
            }
        }

        return element;
    }

    private static JsonElement.ArrayEnumerator Array(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The " + name + " must be a JSON array.");
        }

        return element.EnumerateArray();
    }

    private static JsonElement Required(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value)
            ? value
            : throw new InvalidDataException("The " + name + " property is required.");

    private static string Text(JsonElement element, string name)
    {
        // Rejects non-strings and the empty string alike, while whitespace-only text passes.
        if (element.ValueKind == JsonValueKind.String && element.GetString() is { Length: > 0 } value)
        {
            return value;
        }

        throw new InvalidDataException("The " + name + " must be a non-empty string.");
    }
}
