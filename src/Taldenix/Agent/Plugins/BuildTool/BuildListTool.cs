/*
 * Lists a workspace's configured actions and its recorded build runs as one paged result. The
 * handler rejects input containing NUL, lets the pager read the paging request and cursor, and
 * resolves the workspace configuration. It then joins the action units with one unit per stored
 * run, and the pager fills the result from that list. Each early failure is returned through
 * BuildResults.Refuse, labelled with the workspace.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTool;

internal sealed class BuildListTool : IAgentToolHandler
{
    private BuildToolServices services;

    public BuildListTool(BuildToolServices services) => this.services = services;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context,
                                                         CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The label is "working directory" when no workspace field is given, and it only names the
        // subject of a refusal.
        string workspace = ToolFields.OptionalText(input, "workspace") ?? "working directory";
        var diagnostic = ToolInputRules.RejectNul(input);
        if (diagnostic != null) return BuildResults.Refuse(services, context, workspace, diagnostic);
        // Begin is keyed by owner and the tool name "build_list" and yields the request, which
        // carries the byte limit, a key and an optional cursor.
        diagnostic = services.Pager.Begin(input, context.Owner, "build_list", out var request, out var key, out var cursor);
        if (diagnostic != null) return BuildResults.Refuse(services, context, workspace, diagnostic);
        var (configuration, boundaryDiagnostic) = await BuildWorkspaces
            .ConfigurationAsync(input, context, cancellationToken).ConfigureAwait(false);
        if (configuration == null) return BuildResults.Refuse(services, context, workspace, boundaryDiagnostic!);
        var store = await services.Coordinator.StoreAsync(context.Owner, cancellationToken).ConfigureAwait(false);
        // Action units come before run units, so paging walks through all actions before any run.
        var units = BuildWorkspaceResults.ActionUnits(configuration)
            .Concat(await RunUnitsAsync(store, cancellationToken).ConfigureAwait(false)).ToList();
        var result = new ToolResultBuilder(services.Implementation, context.AvailableTools,
            configuration.Workspace, request.MaxBytes);
        BuildWorkspaceResults.ConfigurationHeader(result, configuration);
        result.Data["workspace"] = configuration.Workspace;
        result.Data["actions"] = new JsonArray();
        // This array name matches the "runs" category that each unit from RunUnitsAsync carries.
        result.Data["runs"] = new JsonArray();
        // With no cursor, paging starts at unit 0.
        services.Pager.Fill(result, result.Data, units, cursor?.Next ?? 0, key, null);
        return result.Build();
    }

    private static async Task<List<PageUnit>> RunUnitsAsync(BuildRunStore store, CancellationToken cancellationToken)
    {
        var units = new List<PageUnit>();
        // Passing int.MaxValue as the limit asks the store for every run, and all of them are
        // turned into units before paging.
        foreach (var run in await store.ListAsync(int.MaxValue, cancellationToken).ConfigureAwait(false))
        {
            string id = run.RunId.ToString("D");
            // A run with no end time gets null, so its summary reads "ended unknown" while the
            // JSON field stays null.
            string? ended = run.EndedAt == null ? null : BuildRunStore.Time(run.EndedAt.Value);
            units.Add(new PageUnit($"Run {id}: {run.State}, ended {ended ?? "unknown"}", "runs",
                new JsonObject { ["runId"] = id, ["state"] = run.State, ["endedAt"] = ended }));
        }
        return units;
    }
}
