/*
 * Builds the JSON Schema parameters for four agent tools (grep, file_search, context_search,
 * memory) as JsonObject trees and turns each into a JsonElement through Schema. file_search and
 * context_search each offer a search variant and a read variant under oneOf, and memory offers
 * save and update. The variants are told apart by a constant "operation" value and by
 * additionalProperties false. Every helper builds new nodes on each call. This matters because a
 * System.Text.Json node can have only one parent, and attaching the same node twice throws.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts;

namespace Taldenix.Agent.Plugins.Memory;

internal static class MemoryToolDefinitions
{
    public const string Grep = "grep";
    public const string FileSearch = "file_search";
    public const string ContextSearch = "context_search";
    public const string Memory = "memory";
    public static AgentToolDefinition GrepDefinition { get; } = new(
        Grep,
        "Search the shared index of files, code and media text. Regex is line-oriented; literal mode also matches across lines. Returns source/version references, excerpts and coverage. Defaults to every indexed source and current working copies. Read a returned reference with file_search. Indexed locations do not grant access to original files.",
        Schema(GrepSchema()), null, ToolEffect.ReadOnly, false);
    /// <summary>
    /// A read request can match only the read branch, because the search branch requires query and
    /// rejects contentReference. The reverse holds for a search request.
    /// </summary>
    public static AgentToolDefinition FileSearchDefinition { get; } = new(
        FileSearch,
        "Search indexed files, code and media by meaning, exact text or name; messages and memories are excluded. Read full indexed text in portions using a reference returned by either file_search or grep. Reads stay tied to that indexed version, even when the original file is unavailable or outside the sandbox. Report pending/unavailable coverage.",
        Schema(new JsonObject { ["type"] = "object", ["oneOf"] = new JsonArray(SearchSchema(), ReadSchema()) }), null, ToolEffect.ReadOnly, false);
    public static AgentToolDefinition ContextSearchDefinition { get; } = new(
        ContextSearch,
        "Search the signed-in Harness account's indexed memories and conversations by meaning or exact text. Files and source code are excluded. Read full indexed text using the exact returned reference. Report pending and unavailable coverage.",
        Schema(new JsonObject { ["type"] = "object", ["oneOf"] = new JsonArray(ContextSearchSchema(), ReadSchema()) }), null, ToolEffect.ReadOnly, false);
    /// <summary>
    /// Both branches require title and text. Only update requires memoryId and an expectedRevision
    /// of at least 1, and the save branch rejects those two fields.
    /// </summary>
    public static AgentToolDefinition MemoryDefinition { get; } = new(
        Memory,
        "Save explicit facts for later recall, or update a saved memory using its memoryId and expectedRevision. Memories belong to the signed-in Harness account and remain independent of conversation deletion. A successful save is durable; indexing runs in the background.",
        Schema(new JsonObject { ["type"] = "object", ["oneOf"] = new JsonArray(MemorySchema(false), MemorySchema(true)) }),
        null, ToolEffect.Write, false);
    /// <summary>
    /// Keeps the names found in one variant but not the other, so "operation", which both share,
    /// drops out. This set is contentReference, byteOffset and maxBytes. FileSearchMembers is
    /// sourceIds, git, caseSensitive, resultLimit, query and mode, and ContextSearchMembers is the
    /// same without git.
    /// </summary>
    public static IReadOnlySet<string> ReadMembers { get; } = Members(ReadSchema()).Except(Members(SearchSchema()), StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
    public static IReadOnlySet<string> FileSearchMembers { get; } = Members(SearchSchema()).Except(Members(ReadSchema()), StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
    public static IReadOnlySet<string> ContextSearchMembers { get; } = Members(ContextSearchSchema()).Except(Members(ReadSchema()), StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
    private static IEnumerable<string> Members(JsonObject schema) => schema["properties"]!.AsObject().Select(pair => pair.Key);
    private static JsonObject MemorySchema(bool update) { var p = new JsonObject { ["operation"] = Constant(update ? "update" : "save"), ["title"] = String(), ["text"] = String() }; if (!update) return Object(p, "operation", "title", "text"); p["memoryId"] = GuidSchema(); p["expectedRevision"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1 }; return Object(p, "operation", "memoryId", "expectedRevision", "title", "text"); }
    private static JsonObject ContextSearchSchema()
    {
        var p = SearchProperties();
        // Removing git means a context_search request that carries git fails additionalProperties
        // false.
        p.Remove("git");
        p["operation"] = Constant("search");
        p["query"] = String();
        p["mode"] = Choice("hybrid", "semantic", "exactText");
        return Object(p, "operation", "query");
    }
    /// <summary>
    /// The default is changed to true only on this call's own copy of caseSensitive, so the other
    /// tools keep false. grep has no operation member and requires only searchPattern, and its mode
    /// defaults to "regex".
    /// </summary>
    private static JsonObject GrepSchema() { var p = SearchProperties(); p["searchPattern"] = String(); p["mode"] = Choice("regex", "literal"); p["caseSensitive"]!["default"] = true; return Object(p, "searchPattern"); }
    private static JsonObject SearchSchema() { var p = SearchProperties(); p["operation"] = Constant("search"); p["query"] = String(); p["mode"] = Choice("hybrid", "semantic", "exactText", "name"); return Object(p, "operation", "query"); }
    /// <summary>
    /// All six contentReference ids are required. When byteOffset and maxBytes are omitted, the
    /// request covers bytes 0 through 32767.
    /// </summary>
    private static JsonObject ReadSchema() { var p = new JsonObject { ["operation"] = Constant("read") }; p["contentReference"] = Object(new JsonObject { ["storeId"] = GuidSchema(), ["sourceId"] = GuidSchema(), ["ownerId"] = GuidSchema(), ["itemId"] = GuidSchema(), ["contentVersionId"] = GuidSchema(), ["representationId"] = GuidSchema() }, "storeId", "sourceId", "ownerId", "itemId", "contentVersionId", "representationId"); p["byteOffset"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["default"] = 0 }; p["maxBytes"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 32768, ["default"] = 32768 }; return Object(p, "operation", "contentReference"); }
    /// <summary>
    /// When git is given, it must carry both kind and branches, even though kind has a default.
    /// </summary>
    private static JsonObject SearchProperties() => new()
    {
        ["sourceIds"] = new JsonObject { ["type"] = "array", ["items"] = GuidSchema(), ["default"] = new JsonArray() },
        ["git"] = Object(new JsonObject
        {
            ["kind"] = Choice("currentWorkingCopies", "selectedRetainedBranches", "allRetainedBranches"),
            ["branches"] = new JsonObject { ["type"] = "array", ["items"] = Object(new JsonObject { ["repositoryId"] = GuidSchema(), ["branchId"] = GuidSchema() }, "repositoryId", "branchId") }
        }, "kind", "branches"),
        ["caseSensitive"] = new JsonObject { ["type"] = "boolean", ["default"] = false },
        ["resultLimit"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 100, ["default"] = 20 }
    };
    /// <summary>
    /// Copies the required names into a new JsonArray, one JsonValue node each.
    /// </summary>
    private static JsonObject Object(JsonObject properties, params string[] required) => new()
    { ["type"] = "object", ["additionalProperties"] = false, ["properties"] = properties, ["required"] = new JsonArray(required.Select(static s => (JsonNode)JsonValue.Create(s)).ToArray()) };
    private static JsonObject String() => new() { ["type"] = "string", ["minLength"] = 1 };
    private static JsonObject GuidSchema() => new() { ["type"] = "string", ["format"] = "uuid" };
    private static JsonObject Constant(string value) => new() { ["type"] = "string", ["const"] = value };
    /// <summary>
    /// The first choice becomes the default, so Choice("regex", "literal") defaults to "regex". At
    /// least one choice must be passed, or choices[0] throws.
    /// </summary>
    private static JsonObject Choice(params string[] choices) => new() { ["type"] = "string", ["enum"] = new JsonArray(choices.Select(static c => (JsonNode)JsonValue.Create(c)).ToArray()), ["default"] = choices[0] };
    private static JsonElement Schema(JsonNode node) => JsonSerializer.SerializeToElement(node);
}
