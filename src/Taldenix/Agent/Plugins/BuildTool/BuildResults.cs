/*
 * Builds agent tool results for the build tool, with an output limit of 32768. Refuse wraps a
 * single diagnostic. Run fills the result from the run data in this order: outcome, evidence,
 * header, frame entries, then paged units. When the page fills and no other diagnostic is set, it
 * adds an output-limit diagnostic telling the caller to read the rest with build_result and the
 * run id.
 */
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;
using System.Text.Json.Nodes;

namespace Taldenix.Agent.Plugins.BuildTool;

internal static class BuildResults
{
    public static AgentToolResult Refuse(
        BuildToolServices services,
        AgentToolExecutionContext context,
        string target,
        ToolDiagnostic problem)
    {
        // A null or empty target is reported as "request".
        return new ToolResultBuilder(
            services.Implementation, context.AvailableTools, string.IsNullOrEmpty(target) ? "request" : target,
            32768)
        {
            Diagnostic = problem,
        }.Build();
    }

    public static AgentToolResult Run(
        BuildToolServices services, AgentToolExecutionContext context, BuildRun run, string target)
    {
        var data = run.RunData();
        var outcome = new ToolResultBuilder(
            services.Implementation, context.AvailableTools, target, 32768)
        {
            OperationId = run.Id,
        };
        RunReport.Outcome(outcome, data, false);
        RunReport.Evidence(outcome, data, run.Store, run.Id);
        RunReport.Header(outcome, data);
        // The result frame's data are the run frame's own entries.
        Move(RunReport.Frame(data), outcome.Data);
        BuildPager.AddUnits(outcome, outcome.Data, RunReport.Units(data), 0);
        // An earlier diagnostic is kept rather than replaced by the output-limit one.
        if (outcome.PageFull && outcome.Diagnostic is null)
        {
            outcome.Diagnostic = ToolErrors.OutputLimit() with
            {
                Recovery = new ToolText(new[]
                {
                    new ToolClause(
                        $"Read the rest with {{0}} and runId {run.Id:D}.", new[] { "build_result" }),
                }),
            };
        }

        return outcome.Build();
    }

    public static void Move(JsonObject from, JsonObject to)
    {
        // ToList takes a snapshot, because removing entries while enumerating the object would
        // fail. Each node is removed before it is reassigned, because a System.Text.Json node may
        // have only one parent.
        foreach (var (name, value) in from.ToList())
        {
            from.Remove(name);
            to[name] = value;
        }
    }
}
