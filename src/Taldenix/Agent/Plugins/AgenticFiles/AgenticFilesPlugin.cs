/*
 * Read tools for agents. ReadTool turns tool input into FileReadRequest ranges and hands them to
 * FileReader, and AgenticFilesPlugin publishes it twice, once as the single-file form and once as
 * the batch form. Input is checked for NUL characters and overall size before anything is parsed,
 * and batches are capped at BatchLimits.MaxTargets. The result is collected in a ToolResultBuilder
 * bounded by the page's byte limit. The plugin also registers workflow guidance clauses, and Stop
 * disposes all three registrations and the cursor store.
 */
using System.Globalization;
using System.Text.Json;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.AgenticFiles;

/// <summary>One range of one file to read: the input field that named it, its path and the lines wanted.
/// The reader sets <see cref="Range"/> once it knows the output limit.</summary>
internal sealed class FileReadRequest(string field, string target, long offset, int limit)
{
    public string Field { get; } = field;
    public string Target { get; } = target;
    public long Offset { get; } = offset;
    public int Limit { get; } = limit;
    /// <summary>
    /// Starts from the request's own offset and limit with the default byte budget until the reader
    /// replaces it.
    /// </summary>
    public LineRange Range { get; set; } = new(offset, limit, PageRequest.DefaultBytes);
}

/// <summary>read and files_read: one handler, the batch flag picks the input shape.</summary>
internal sealed class ReadTool(FilesServices services, PdfLimit pdf, bool batch) : IAgentToolHandler
{
    /// <summary>Lines a range returns when the input sets no limit.</summary>
    public const int DefaultLimit = 250;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Names the subject used in refusals: "items" for a batch, otherwise the path, or
        // "request" when no path is given.
        var target = batch ? "items" : ToolFields.OptionalText(input, "path") ?? "request";
        // The ?? runs CheckSize only when RejectNul found nothing, so the first problem found is
        // the one reported.
        if ((ToolInputRules.RejectNul(input) ?? BatchLimits.CheckSize(input)) is { } bad)
            return services.Refuse(context, target, bad);
        var page = PageRequest.Read(input);
        List<FileReadRequest> requests = [];
        if (batch)
        {
            var index = 0;
            foreach (var item in input.GetProperty("items").EnumerateArray())
                requests.Add(Request(item, string.Create(CultureInfo.InvariantCulture, $"items[{index++}].")));
            // The count is checked only after every item has been parsed.
            if (requests.Count > BatchLimits.MaxTargets)
                return services.Refuse(context, target, ToolErrors.InvalidInput("items", $"holds more than {BatchLimits.MaxTargets} entries"));
        }
        else requests.Add(Request(input, ""));
        var result = new ToolResultBuilder(services.Implementation, context.AvailableTools, target, page.MaxBytes);
        // The last argument is true only for the single-file form.
        await new FileReader(pdf, context).ReadAsync(requests, result, !batch, cancellationToken).ConfigureAwait(false);
        return result.Build();
    }

    private static FileReadRequest Request(JsonElement item, string prefix) => new(
        prefix + "path",
        item.GetProperty("path").GetString()!,
        item.TryGetProperty("offset", out var offset) ? offset.GetInt64() : 1,
        item.TryGetProperty("limit", out var limit) ? limit.GetInt32() : DefaultLimit);
}

/// <summary>The plugin entry: publishes read and files_read with their guidance.</summary>
public sealed class AgenticFilesPlugin : AgentPlugin
{
    private readonly List<IPluginRegistration> registrations = [];
    private CursorStore? cursors;

    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        ToolImplementation implementation = new(Context.Plugin.Id, Context.GenerationId);
        cursors = new(CursorStoreLimits.Default, TimeProvider.System);
        FilesServices services = new(implementation, cursors, TimeProvider.System);
        // One PDF limit, read from the plugin settings, is shared by both handlers.
        PdfLimit pdf = new(Context.Settings);
        registrations.Add(await WorkflowHelp.RegisterAsync(Context.Tools, "Files", typeof(AgenticFilesPlugin).Assembly, cancellationToken).ConfigureAwait(false));
        IPluginToolSourceRegistration source = await Context.Tools.RegisterSourceAsync("workflow", cancellationToken).ConfigureAwait(false);
        // Added before PublishAsync, so Stop still disposes the source if publishing throws.
        registrations.Add(source);
        await source.PublishAsync(
            new("default", new(ToolSourceScopeKind.Host), ToolSourceState.Available,
            [
                new(ReadToolDefinitions.ReadDefinition, new ReadTool(services, pdf, batch: false)),
                new(ReadToolDefinitions.FilesReadDefinition, new ReadTool(services, pdf, batch: true)),
            ])
            {
                DisplayName = "Files",
                ControlKey = Context.Plugin.Id
            },
            cancellationToken).ConfigureAwait(false);
        // Registered after publishing; if publishing throws, Stop still disposes the help and the
        // source already in the list.
        registrations.Add(await Context.AgentContext.RegisterAsync("workflow-guidance",
            new WorkflowGuidance(implementation, ReadGuidance.Clauses), cancellationToken).ConfigureAwait(false));
    }

    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        foreach (IPluginRegistration registration in registrations)
            await registration.DisposeAsync().ConfigureAwait(false);
        registrations.Clear();
        cursors?.Dispose();
        cursors = null;
    }
}
