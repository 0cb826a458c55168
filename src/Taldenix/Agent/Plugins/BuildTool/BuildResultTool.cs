/*
 * Answers a query for one build run, either the caller's live run or a run kept only in the
 * owner's store. It produces the chosen section as a paged tool result. Input is checked for NUL
 * text and paging errors first, then a run is chosen, optionally awaited, and read through
 * RunSections. The report builder gets outcome, evidence and header lines, and the pager fills the
 * section's units starting at the cursor position. A cursor from an earlier page pins the run it
 * was issued for, so later pages never drift to a newer run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>Reads the retained summary, diagnostics, test failures, output log, or artifact list of one build run.</summary>
internal sealed class BuildResultTool(BuildToolServices services) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input,
        AgentToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // This label only names the run in refusal messages, so it is taken before any validation
        // can fail.
        string requestedRun = ToolFields.OptionalText(input, "runId") ?? "latest run";
        if (ToolInputRules.RejectNul(input) is { } nul)
        {
            return BuildResults.Refuse(services, context, requestedRun, nul);
        }

        if (services.Pager.Begin(input, context.Owner, "build_result", out PageRequest request, out CursorKey key,
            out PageCursor cursor) is { } bad)
        {
            return BuildResults.Refuse(services, context, requestedRun, bad);
        }

        Guid? id = ToolFields.OptionalUuid(input, "runId");
        string section = ToolFields.OptionalText(input, "section") ?? "summary";
        int wait = ToolFields.Integer(input, "waitMs", 0);

        BuildRunCoordinator coordinator = services.Coordinator;
        // The cursor's run wins over the runId field, so continuing a page stays on its original
        // run.
        Guid? selected = cursor?.RunId ?? id;
        // The store is fetched up front because both the fallback lookup below and the section
        // readers need it.
        BuildRunStore store = await coordinator.StoreAsync(context.Owner, cancellationToken).ConfigureAwait(false);
        BuildRun? run = selected is { } requested ? coordinator.Find(context.Owner, requested) : coordinator.LatestFor(context.Owner);
        BuildRunSummary? retained = null;
        if (run is null)
        {
            // With no id, the store's one-item listing stands in for the latest run. With an id,
            // only that run's summary is read, so the list stays empty.
            IReadOnlyList<BuildRunSummary> runs = selected is null
                ? await store.ListAsync(1, cancellationToken).ConfigureAwait(false)
                : [];
            retained = selected is { } selectedId
                ? await store.ReadSummaryAsync(selectedId, cancellationToken).ConfigureAwait(false)
                : runs.Count > 0 ? runs[0] : null;
            if (retained is null)
            {
                return BuildResults.Refuse(services, context, requestedRun,
                    ToolErrors.Missing(selected is { } read ? "Run " + read.ToString("D") : "A build of this conversation"));
            }
        }

        // Waiting only applies to a live run, since a retained summary can no longer change. A
        // waitMs of 0 or less skips it.
        if (run is not null && wait > 0)
        {
            await BuildRunCoordinator.WaitAsync(run, TimeSpan.FromMilliseconds(wait), cancellationToken)
                .ConfigureAwait(false);
        }

        // The null-forgiving operator holds because a missing live run either set retained or
        // returned a refusal above.
        Guid runId = run?.Id ?? retained!.RunId;
        JsonObject source = run?.RunData() ?? retained!.RunData;
        (JsonObject output, IReadOnlyList<PageUnit> units) = RunSections.Read(section, source, store, runId);
        var builder = new ToolResultBuilder(services.Implementation, context.AvailableTools, runId.ToString("D"),
            request.MaxBytes) { OperationId = runId };
        RunReport.Outcome(builder, source, query: true);
        RunReport.Evidence(builder, source, store, runId);
        RunReport.Header(builder, source);
        if (section != "summary")
        {
            builder.AddLine("Section: " + section);
        }

        BuildResults.Move(output, builder.Data);
        // Paging resumes at the cursor's next unit, or at 0 on a first request.
        services.Pager.Fill(builder, builder.Data, units, cursor?.Next ?? 0, key, runId);
        return builder.Build();
    }
}
