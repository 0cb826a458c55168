using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;
namespace Taldenix.Agent.Plugins.DiagnosticResources;
/// <summary>The definition of the diagnostic_resources tool.</summary>
/// <remarks>Listing names the conversation's own background resources and the operations each
/// supports. Reading returns the output the host retained for one of those
/// resources: from a cursor an earlier read returned, or, with no cursor, from the earliest
/// output the retained log still holds.</remarks>
internal static class ResourcesToolDefinitions
{
    /// <summary>The registry name of the tool.</summary>
    public const string Resources = "diagnostic_resources";

    /// <summary>
    /// The three resourceKey shapes are keyed by a constant kind and must match the kind strings
    /// ResourceKeys.Json writes and ResourceKeys.Parse reads. A kind added to one place but not the
    /// others yields keys the agent cannot send back. maxBytes is deep-cloned because a JsonNode
    /// can belong to only one parent, and PageRequest's schema node may already have one.
    /// </summary>
    public static AgentToolDefinition ResourcesDefinition { get; } = new(Resources,
        "List this conversation's background resources: its processes, the workers it started and the resources its runtime reports, with state, process id and exit code, and which operations each supports. Or, with resourceKey from that list, read the output the host retains for one resource, from cursor (a nextCursor or earliestCursor an earlier read returned) or else from the earliest retained output. Another conversation's resources are never listed or read.",
        ToolSchemas.Input(new JsonObject {
            ["kind"] = ToolSchemas.Enum(ResourcesTool.Kinds),
            ["resourceKey"] = new JsonObject {
                ["oneOf"] = new JsonArray(
                    ToolSchemas.Shape(new JsonObject { ["kind"] = ToolSchemas.Const("core-process"), ["processId"] = ToolSchemas.Uuid() }, "kind", "processId"),
                    ToolSchemas.Shape(new JsonObject { ["kind"] = ToolSchemas.Const("core-worker"), ["workerId"] = ToolSchemas.Uuid() }, "kind", "workerId"),
                    ToolSchemas.Shape(new JsonObject { ["kind"] = ToolSchemas.Const("native-resource"), ["executionContextId"] = ToolSchemas.Uuid(), ["resourceId"] = ToolSchemas.Text() }, "kind", "executionContextId", "resourceId")),
            },
            ["cursor"] = ToolSchemas.Text(),
            ["maxBytes"] = PageRequest.SchemaProperties()["maxBytes"].DeepClone(),
        }), null, ToolEffect.Read, false);
}
/// <summary>The diagnostic_resources keys: a conversation's background processes, workers and
/// runtime resources, each serialised, rendered and parsed by the key that names it.</summary>
internal static class ResourceKeys
{
    /// <summary>Serialises a key to the JSON the agent reads one by, a kind and its components.</summary>
    public static JsonObject Json(BackgroundResourceKey key) => key switch
    {
        CoreProcessKey process => new JsonObject { ["kind"] = "core-process", ["processId"] = process.ProcessId.ToString("D") },
        CoreWorkerKey worker => new JsonObject { ["kind"] = "core-worker", ["workerId"] = worker.WorkerId.ToString("D") },
        NativeResourceKey native => new JsonObject { ["kind"] = "native-resource", ["executionContextId"] = native.ExecutionContextId.ToString("D"), ["resourceId"] = native.ResourceId },
        _ => throw new ArgumentOutOfRangeException(nameof(key), "The key is not a kind the host defines."),
    };

    /// <summary>A key rendered as one line, separated by spaces, for a listing to display and an error to name.</summary>
    public static string Text(BackgroundResourceKey key) => key switch
    {
        CoreProcessKey process => $"core-process {process.ProcessId:D}",
        CoreWorkerKey worker => $"core-worker {worker.WorkerId:D}",
        NativeResourceKey native => $"native-resource {native.ExecutionContextId:D} {native.ResourceId}",
        _ => throw new ArgumentOutOfRangeException(nameof(key), "The key is not a kind the host defines."),
    };

    /// <summary>Parses a key from a read's resourceKey argument.</summary>
    public static BackgroundResourceKey Parse(JsonElement element) =>
        ToolFields.Text(element, "kind") switch
        {
            "core-process" => new CoreProcessKey(ToolFields.Uuid(element, "processId")),
            "core-worker" => new CoreWorkerKey(ToolFields.Uuid(element, "workerId")),
            _ => new NativeResourceKey(ToolFields.Uuid(element, "executionContextId"), ToolFields.Text(element, "resourceId")),
        };
}
