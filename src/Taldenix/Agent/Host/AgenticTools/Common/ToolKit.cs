/*
 * Provides the shared pieces agentic tools are built from: sentences that mention other tools,
 * JSON Schema fragments for tool inputs, and a builder that assembles one tool result. A
 * ToolClause renders to null unless every tool it names has a provider name in the group, so
 * guidance never points at a tool the agent cannot call. The builder collects budgeted text,
 * structured data, per-item outcomes, evidence and extra content. Build then derives an overall
 * status and writes both the readable text and a camel-cased JSON object. Diagnostic text is
 * rendered only at Build time, against the same group of available tools.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// One sentence of guidance or diagnostic prose. {0}, {1}… stand for the named tools; the clause
/// renders only when every tool it names is in the group, so no text cites a tool the agent lacks.
/// </summary>
public sealed record ToolClause(string Format, IReadOnlyList<string> Tools)
{
    /// <summary>
    /// Doubling every brace makes string.Format print the text unchanged, and the empty tool list
    /// means such a clause always renders.
    /// </summary>
    public static ToolClause Literal(string text) => new(text.Replace("{", "{{", StringComparison.Ordinal).Replace("}", "}}", StringComparison.Ordinal), []);

    /// <summary>
    /// Returns null as soon as any named tool has no provider name in the group; otherwise {0},
    /// {1}… are replaced by those names in Tools order.
    /// </summary>
    public string? Render(GroupTools tools)
    {
        ArgumentNullException.ThrowIfNull(tools);
        var names = new object[Tools.Count];
        for (var i = 0; i < Tools.Count; i++)
        {
            // One missing tool drops the whole clause rather than leaving a hole in the sentence.
            if (tools.ProviderName(Tools[i]) is not { } name) return null;
            names[i] = name;
        }
        // Invariant culture keeps the formatting independent of the host's locale.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, Format, names);
    }
}

/// <summary>The JSON Schema pieces the tool definitions are built from.</summary>
public static class ToolSchemas
{
    /// <summary>A tool's input: an object of these properties, no others.</summary>
    public static JsonElement Input(JsonObject properties, params IReadOnlyList<string> required) =>
        JsonSerializer.SerializeToElement(Shape(properties, required));

    /// <summary>
    /// Builds a closed object schema; "required" is written only when at least one name is given,
    /// so an empty list leaves the key out.
    /// </summary>
    public static JsonObject Shape(JsonObject properties, params IReadOnlyList<string> required)
    {
        var shape = new JsonObject { ["type"] = "object", ["properties"] = properties, ["additionalProperties"] = false };
        if (required.Count > 0) shape["required"] = Values(required);
        return shape;
    }

    /// <summary>The properties with the page properties (maxBytes, cursor) added.</summary>
    public static JsonObject Paged(JsonObject properties)
    {
        // Each page property is deep-cloned because a JsonNode can belong to only one parent; the
        // passed object is modified and returned.
        foreach (var (name, value) in PageRequest.SchemaProperties().ToArray())
            properties[name] = value?.DeepClone();
        return properties;
    }

    /// <summary>
    /// A string that must not be empty.
    /// </summary>
    public static JsonObject Text() => new() { ["type"] = "string", ["minLength"] = 1 };

    public static JsonObject Boolean() => new() { ["type"] = "boolean" };

    /// <summary>
    /// Accepts exactly 64 lowercase hexadecimal characters.
    /// </summary>
    public static JsonObject Hash() => new() { ["type"] = "string", ["pattern"] = "^[0-9a-f]{64}$" };

    public static JsonObject Uuid() => new() { ["type"] = "string", ["format"] = "uuid" };

    public static JsonObject Time() => new() { ["type"] = "string", ["format"] = "date-time" };

    /// <summary>
    /// The minimum is always written, the maximum only when given; for example Integer(1) allows
    /// any integer from 1 up.
    /// </summary>
    public static JsonObject Integer(long minimum, long? maximum = null)
    {
        var schema = new JsonObject { ["type"] = "integer", ["minimum"] = minimum };
        if (maximum is { } max) schema["maximum"] = max;
        return schema;
    }

    public static JsonObject Enum(IEnumerable<string> values) => new() { ["type"] = "string", ["enum"] = Values(values) };

    public static JsonObject Const(string value) => new() { ["const"] = value };

    /// <summary>
    /// Each string is wrapped as its own JsonValue so the array can be attached to a schema node.
    /// </summary>
    public static JsonArray Values(IEnumerable<string> values) => new([.. values.Select(value => (JsonNode?)JsonValue.Create(value))]);
}

/// <summary>
/// Builds one tool result within a byte budget: the text lines the model reads, the structured
/// data, batch items, evidence and the diagnostic, rendered against the group's available tools.
/// </summary>
public sealed class ToolResultBuilder(ToolImplementation implementation, IReadOnlyList<AvailableAgentTool> availableTools, string? target, int maxBytes = PageRequest.DefaultBytes)
{
    /// <summary>
    /// Holds the lines added through AddLine and TryAddUnit; Build places them after the diagnostic
    /// and item lines.
    /// </summary>
    private readonly StringBuilder text = new();
    private readonly List<ToolResultItem> items = [];
    private readonly List<ToolEvidence> evidence = [];
    private readonly List<ToolContent> contents = [];

    public JsonObject Data { get; } = [];
    public ToolStatus? Status { get; set; }
    public ToolDiagnostic? Diagnostic { get; set; }
    public string? Continuation { get; set; }
    public IncompleteReason? IncompleteReason { get; set; }
    public bool Truncated { get; set; }
    public bool EndsTurn { get; set; }
    public Guid? OperationId { get; set; }
    public int MaxBytes { get; } = maxBytes;
    /// <summary>
    /// Counts the UTF-8 bytes of every added line plus one for each newline, including lines added
    /// outside the budget.
    /// </summary>
    public int UsedBytes { get; private set; }

    /// <summary>True once a unit did not fit the budget.</summary>
    public bool PageFull { get; private set; }

    /// <summary>Adds a line whatever the budget (headings, notices).</summary>
    public void AddLine(string line)
    {
        // This overload never checks the budget, but its bytes still count toward UsedBytes, so
        // headings reduce the room left for units.
        text.Append(line).Append('\n');
        UsedBytes += Encoding.UTF8.GetByteCount(line) + 1;
    }

    /// <summary>Adds a line whose clauses name tools, in the words the group's available tools allow.</summary>
    public void AddLine(ToolText line) => AddLine(line.Render(GroupTools.From(availableTools, implementation)));

    /// <summary>Adds a line when it fits the budget; otherwise marks the page full and adds nothing.</summary>
    public bool TryAddUnit(string unit)
    {
        // A unit fits when the used bytes plus its UTF-8 length plus one newline stay within
        // MaxBytes; with MaxBytes 100 and 95 used, a 4-byte unit fits exactly and a 5-byte one
        // does not.
        if (PageFull || UsedBytes + Encoding.UTF8.GetByteCount(unit) + 1 > MaxBytes)
        {
            // Once set, every later unit is refused even if it would fit, so a smaller unit cannot
            // appear after one that was dropped.
            PageFull = true;
            return false;
        }
        AddLine(unit);
        return true;
    }

    /// <summary>
    /// The returned item is kept by reference; the caller fills in its outcome, summary, data and
    /// diagnostic before Build reads them.
    /// </summary>
    public ToolResultItem AddItem(string itemTarget)
    {
        var item = new ToolResultItem(itemTarget);
        items.Add(item);
        return item;
    }

    public void AddEvidence(ToolEvidence item) => evidence.Add(item);

    public void AddContent(ToolContent content) => contents.Add(content);

    /// <summary>
    /// Can be called after any sequence of adds; it reads the current state and copies Data and
    /// item data, so later changes do not alter a result already built.
    /// </summary>
    public AgentToolResult Build()
    {
        var tools = GroupTools.From(availableTools, implementation);
        // Precedence is an explicit Status, then the diagnostic's status, then the items: no items
        // or all succeeded gives Succeeded, all unsuccessful gives Failed, and a mix gives Partial
        // (three items with one failed is Partial).
        var status = Status ?? Diagnostic?.Status
            ?? (items.Count > 0 && items.Any(item => item.Outcome != ToolStatus.Succeeded)
                ? items.All(item => item.Outcome != ToolStatus.Succeeded) ? ToolStatus.Failed : ToolStatus.Partial
                : ToolStatus.Succeeded);
        var structured = new JsonObject
        {
            ["status"] = Name(status),
            ["target"] = target,
            ["data"] = Data.DeepClone(),
        };
        var lines = new StringBuilder();
        if (Diagnostic is { } problem)
        {
            // The diagnostic is rendered twice, into the structured object and as the first text
            // line, with its message and recovery separated by a space.
            structured["diagnostic"] = Diagnosed(problem, tools);
            lines.Append(problem.Message.Render(tools)).Append(' ').Append(problem.Recovery.Render(tools)).Append('\n');
        }
        if (items.Count > 0)
        {
            var array = new JsonArray();
            foreach (var item in items)
            {
                // Item data is cloned so the result does not share nodes with the item, which
                // stays editable.
                var entry = new JsonObject { ["target"] = item.Target, ["status"] = Name(item.Outcome), ["data"] = item.Data.DeepClone() };
                if (item.Summary is { } summary) entry["summary"] = summary;
                // An item with a diagnostic shows its message in the text in place of its summary;
                // the summary stays in the structured entry.
                if (item.Diagnostic is { } itemProblem)
                {
                    entry["diagnostic"] = Diagnosed(itemProblem, tools);
                    lines.Append(item.Target).Append(": ").Append(itemProblem.Message.Render(tools)).Append('\n');
                }
                else if (item.Summary is { } itemSummary) lines.Append(item.Target).Append(": ").Append(itemSummary).Append('\n');
                array.Add(entry);
            }
            structured["items"] = array;
        }
        if (evidence.Count > 0)
            structured["evidence"] = new JsonArray([.. evidence.Select(item => (JsonNode)new JsonObject
            {
                ["kind"] = Name(item.Kind), ["id"] = item.Id, ["available"] = item.Available, ["reason"] = item.Reason,
            })]);
        // The page cursor appears both here and as a closing text line that tells the model how to
        // continue.
        if (Continuation is { } cursor) structured["cursor"] = cursor;
        if (IncompleteReason is { } reason) structured["incomplete"] = Name(reason);
        if (Truncated) structured["truncated"] = true;
        if (OperationId is { } operation) structured["operationId"] = operation.ToString("D");
        // The builder's own lines come after the diagnostic and item lines.
        lines.Append(text);
        if (Continuation is { } next) lines.Append("More follows: call again with cursor ").Append(next).Append('\n');
        // The trailing newline is trimmed; the text block always comes first, ahead of any added
        // content.
        var content = new List<ToolContent> { new ToolTextContent(lines.ToString().TrimEnd('\n')) };
        content.AddRange(contents);
        // Partial and Succeeded are the only statuses not reported as an error.
        var failed = status is ToolStatus.Failed or ToolStatus.Refused or ToolStatus.Unavailable or ToolStatus.Cancelled or ToolStatus.Unknown;
        return new AgentToolResult(content, failed, JsonSerializer.SerializeToElement(structured)) { EndsTurn = EndsTurn };
    }

    private static JsonObject Diagnosed(ToolDiagnostic problem, GroupTools tools) => new()
    {
        ["code"] = problem.Code,
        ["status"] = Name(problem.Status),
        ["message"] = problem.Message.Render(tools),
        ["recovery"] = problem.Recovery.Render(tools),
    };

    /// <summary>
    /// The enum member's name is camel-cased, so Succeeded becomes "succeeded".
    /// </summary>
    private static string Name<T>(T value) where T : struct, Enum => JsonNamingPolicy.CamelCase.ConvertName(value.ToString());
}
