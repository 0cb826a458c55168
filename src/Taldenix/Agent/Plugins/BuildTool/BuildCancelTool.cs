namespace Taldenix.Agent.Plugins.BuildTool;

using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

/// <summary>
/// Asks a run to stop. A run under this worker's supervision is cancelled by its own
/// coordinator. A run a previous worker started can only be answered from the stored
/// record, which is what <c>build_status</c> reads.
/// </summary>
internal sealed class BuildCancelTool(BuildToolServices services) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        var name = ToolFields.Text(input, "runId");
        // The raw name is read first so even a refusal for a NUL character can still name what was
        // asked for.
        if (ToolInputRules.RejectNul(input) is { } injection)
        {
            return BuildResults.Refuse(services, context, name, injection);
        }

        var runId = ToolFields.Uuid(input, "runId");
        // Only runs this worker holds are found here; a run from an earlier worker falls to the
        // stored record.
        var run = services.Coordinator.Find(context.Owner, runId);
        BuildCancelResult result;
        if (run is not null)
        {
            result = await services.Coordinator.CancelAsync(run, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // A run this worker does not hold: look before deciding it is gone.
            var store = await services.Coordinator.StoreAsync(context.Owner, cancellationToken)
                .ConfigureAwait(false);
            var summary = await store.ReadSummaryAsync(runId, cancellationToken).ConfigureAwait(false);
            if (summary is null)
            {
                // With neither a live run nor a stored summary, the run is reported missing.
                return BuildResults.Refuse(services, context, name, ToolErrors.Missing("Run " + runId.ToString("D")));
            }

            // A stored run is reported as settled with no cancellation requested, since this
            // worker cannot signal it and only its recorded state is known.
            result = new BuildCancelResult(false, summary.State, Settled: true);
        }

        var report = new ToolResultBuilder(
            services.Implementation,
            context.AvailableTools,
            runId.ToString("D"),
            32768)
        {
            OperationId = runId,
            Data =
            {
                ["cancellationRequested"] = result.CancellationRequested,
                ["terminalState"] = result.TerminalState,
                ["settled"] = result.Settled,
            },
        };
        report.AddLine(result.CancellationRequested
            ? $"Run {runId:D}: cancellation requested; the run is {result.TerminalState}."
            : $"Run {runId:D} was not running; it is {result.TerminalState}.");
        // An unsettled run still holds its reservation, so a new run can be refused as busy until
        // the process tree exits.
        report.AddLine(result.Settled
            ? "Its process tree has exited."
            : "Its process tree has not confirmed its exit; the run keeps its reservation.");
        return report.Build();
    }
}
