/*
 * Declares the two read-only file-reading tools an agent can call: one for a single file and one
 * that batches up to 64 reads. Each definition pairs a tool name with a model-facing description
 * and a JSON input schema built from the shared ToolSchemas helpers. The schema bounds match the
 * descriptions: offset starts at 1, and limit runs from 1 to 10000.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using Taldenix.Agent.Sdk;

using static Taldenix.Agent.Host.AgenticTools.Common.ToolSchemas;

namespace Taldenix.Agent.Plugins.AgenticFiles;

internal static class ReadToolDefinitions
{
    /// <summary>
    /// Other code can refer to these tools through the name constants instead of repeating the
    /// literal strings.
    /// </summary>
    public const string Read = "read";
    public const string FilesRead = "files_read";

    /// <summary>
    /// Points at the path property, the only required input of read. FilesReadDefinition passes
    /// none, because its paths sit inside each entry of items.
    /// </summary>
    private static readonly PrimaryInputDeclaration PathInput = new(PrimaryInputKind.Path, "/path");

    public static AgentToolDefinition ReadDefinition { get; } = new AgentToolDefinition(
            Read,
            "Read a text file. Returns numbered lines, so a line can be quoted back exactly, with the file's encoding, size and sha256: the version an edit or write names to change exactly what was read. offset is the first line, 1-based; limit the number of lines, 250 by default and at most 10000; a longer file continues at the returned nextLine. A PDF is returned whole as a document, up to the Largest PDF setting.",
            Input(
                new()
                {
                    ["path"] = Text(),
                    ["offset"] = Integer(minimum: 1),
                    ["limit"] = Integer(minimum: 1, maximum: 10000),
                },
                required: ["path"]),
            null,
            ToolEffect.ReadOnly,
            false,
            PathInput)
    {
        OutputKeep = ToolOutputKeep.Partial,
    };

    /// <summary>
    /// Each items entry repeats the single-read shape, and minItems 1 means the schema rejects an
    /// empty batch. Paged wraps only the outer properties.
    /// </summary>
    public static AgentToolDefinition FilesReadDefinition { get; } = new AgentToolDefinition(
            FilesRead,
            "Read several files, or several ranges of one file, in one call. Each item returns numbered lines with its file's encoding, size and sha256, the version a multi-file edit names. A file several items name is read once, so its ranges share one sha256. A range continues at its returned nextLine. A PDF is returned whole as a document, while the call's PDFs stay within the Largest PDF setting.",
            Input(
                Paged(new()
                {
                    ["items"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["minItems"] = 1,
                        ["maxItems"] = 64,
                        ["items"] = Shape(
                            new()
                            {
                                ["path"] = Text(),
                                ["offset"] = Integer(minimum: 1),
                                ["limit"] = Integer(minimum: 1, maximum: 10000),
                            },
                            required: ["path"]),
                    },
                }),
                required: ["items"]),
            null,
            ToolEffect.ReadOnly,
            false)
    {
        OutputKeep = ToolOutputKeep.Partial,
    };
}
