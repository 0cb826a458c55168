/*
 * Reads a tool's JSON input into a SearchOptions, or returns a diagnostic naming the bad field; a
 * search without a query must name globs and then only reports paths.
 */
using System.Text.Json;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// The search fields each read tool recognises: the query, the way it binds, and what the search
/// reports about.
/// </summary>
internal static class SearchInputs
{
    public static ToolDiagnostic Read(JsonElement input, out SearchOptions? options)
    {
        options = null;
        var query = ToolFields.OptionalText(input, "query");
        var globs = ToolFields.Texts(input, "globs");
        if (query is null && globs.Count == 0)
        {
            return ToolErrors.InvalidInput("globs", "must hold at least one glob when query is absent");
        }

        // Without a query only paths can be reported; with one, an absent or unrecognised
        // resultMode falls back to Matches.
        var report = query is null
            ? SearchResultMode.Paths
            : ToolFields.OptionalText(input, "resultMode") switch
            {
                "paths" => SearchResultMode.Paths,
                "count" => SearchResultMode.Count,
                _ => SearchResultMode.Matches,
            };
        // Regex only for the exact, case-sensitive text regex; ignoreCase defaults to off and
        // contextLines to two.
        options = new SearchOptions(
            query,
            string.Equals(ToolFields.OptionalText(input, "mode"), "regex", StringComparison.Ordinal),
            globs,
            ToolFields.Flag(input, "ignoreCase", false),
            ToolFields.Integer(input, "contextLines", 2),
            report);
        return null;
    }
}
