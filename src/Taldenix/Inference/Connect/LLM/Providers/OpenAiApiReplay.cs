/*
 * Holds this endpoint's continuation rules: a table from each item type to the field names listed
 * for it, and the codec built on that table.
 */
using System;
using System.Collections.Generic;
using Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// How this endpoint's models replay their <c>previous_response_id</c> continuation server-side
/// state.
/// </summary>
namespace Taldenix.Inference.Connect.LLM.Providers;

internal static class OpenAiApiReplay
{
    /// <summary>
    /// Copies the shared base table with ordinal, case-sensitive keys, then adds five tool-call
    /// types; each indexer entry replaces any base entry with the same key.
    /// </summary>
    internal static ResponsesReplayRules Rules { get; } = new(
        new Dictionary<string, string[]>(ResponsesReplayRules.ProjectedBase, StringComparer.Ordinal)
        {
            ["image_generation_call"] = ["type", "id", "status", "result"],
            ["web_search_call"] = ["type", "id", "status", "action"],
            ["file_search_call"] = ["type", "id", "status", "queries", "results"],
            ["code_interpreter_call"] = ["type", "id", "status", "code", "container_id", "outputs"],
            ["mcp_call"] = ["type", "id", "status", "server_label", "name", "arguments", "output", "error"],
        });

    /// <summary>
    /// Static initializers run in textual order, so Rules must stay above this line or the codec
    /// would receive null.
    /// </summary>
    internal static ILlmContinuationCodec Codec { get; } = new ResponsesContinuationCodec(Rules);
}
