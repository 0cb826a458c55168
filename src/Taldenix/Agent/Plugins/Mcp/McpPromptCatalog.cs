/*
 * Immutable records for a revisioned catalog of MCP prompts, each entry tying an id and words to
 * its server and prompt.
 */
using Taldenix.Agent.Sdk;

using Taldenix.Mcp.Contracts;


namespace Taldenix.Agent.Plugins.Mcp;

internal sealed record McpPromptEntry(
    string Id,
    IReadOnlyList<string> Words,
    McpPromptServer Server,
    McpPrompt Prompt);

internal sealed record McpPromptCatalog(string Revision, IReadOnlyList<McpPromptEntry> Entries);

internal sealed record McpPromptExpansion(PreparedPrompt Prompt, string Message);
