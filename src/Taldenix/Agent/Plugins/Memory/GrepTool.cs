/*
 * Turns a JSON tool call into a code-domain search, runs it through the injected search and
 * formats the reply. Malformed input becomes an invalid-input result, and I/O failures become an
 * error carrying the exception message.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts;

namespace Taldenix.Agent.Plugins.Memory;

/// <summary>Searches selected code sources by pattern or literal text.</summary>
internal sealed class GrepTool(IIndexedSearch search) : IAgentToolHandler
{
    /// <inheritdoc />
    public async ValueTask<AgentToolResult> ExecuteAsync(System.Text.Json.JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        try
        {
            var value = IndexedToolInput.Read<GrepInput>(input);
            // Only "regex" and "literal" are recognised; any other mode throws JsonException so it
            // is reported like malformed input.
            var mode = value.Mode switch { "regex" => SearchMode.Regex, "literal" => SearchMode.Exact, _ => throw new System.Text.Json.JsonException() };
            // Null source ids become an empty list and a null Git selection becomes the default
            // kind with no entries.
            var request = new SearchRequest(value.SearchPattern, SearchDomain.Code, mode, value.SourceIds ?? [], value.Git ?? new(GitSelectionKind.Default, []), value.ResultLimit, value.CaseSensitive);
            return IndexedToolOutput.Search(await search.SearchAsync(request, cancellationToken).ConfigureAwait(false));
        }
        catch (System.Text.Json.JsonException) { return IndexedToolOutput.Invalid(); }
        catch (System.IO.IOException e) { return AgentToolResult.Error(e.Message); }
    }

    /// <summary>
    /// The declared defaults are regex mode, case-sensitive matching and a limit of 20 results.
    /// </summary>
    private sealed record GrepInput(string SearchPattern, string Mode = "regex", IReadOnlyList<Guid>? SourceIds = null, GitSelection? Git = null, bool CaseSensitive = true, int ResultLimit = 20);
}
