using System.Text.Json;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.AgenticSearch;

/// Searches the files under a directory for a pattern.
internal sealed class GrepTool : IAgentToolHandler
{
    // The field names this tool speaks in: its own names for the path, the pattern, and the
    // narrowing glob (SearchFields).
    private static readonly SearchFields Fields = new("path", "pattern", "glob");

    private FilesServices filesServices;

    public GrepTool(FilesServices services) => filesServices = services;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Context is checked first because every refusal below writes through it.
        ArgumentNullException.ThrowIfNull(context);
        // Refusals name the pattern, or the request when there is no pattern.
        var target = ToolFields.OptionalText(input, "pattern") ?? "request";

        // A NUL byte in the input is refused before any search runs.
        var nul = ToolInputRules.RejectNul(input);
        if (nul is not null) return filesServices.Refuse(context, target, nul);

        // Read only after the NUL check, so text fields never hold a NUL byte.
        var pattern = ToolFields.Text(input, "pattern");
        var inputDir = ToolFields.OptionalText(input, "path");
        var glob = ToolFields.OptionalText(input, "glob");
        var ignoreCase = ToolFields.Flag(input, "ignore_case");
        // Paging is read from the same input and passed through to the search unchanged.
        var page = PageRequest.Read(input);

        // The search directory comes from the input, else the conversation's own working directory;
        // the snapshot is read only when path is absent. With neither, the request is refused.
        var dir = inputDir ?? (await context.Files.GetSnapshotAsync(cancellationToken).ConfigureAwait(false)).WorkingDirectory;
        if (dir is null)
            return filesServices.Refuse(context, target, ToolErrors.InvalidInput(
                "path", "is required, because this conversation has no working directory"));
        // A glob narrows the search only when given; with none, the list is empty rather than
        // holding a null entry.
        var list = glob is null ? [] : (IReadOnlyList<string>)[glob];
        // The directory is paired with the field name "path", which is likely used in messages
        // about that directory. The result mode is Matches, so matches come back one per line.
        var request = new SearchRequest([(dir, "path")], pattern, true, list, ignoreCase, 0, SearchResultMode.Matches, false, Fields);
        return await new FileSearch(filesServices).RunAsync("grep", input, request, page, context, cancellationToken).ConfigureAwait(false);
    }
}
