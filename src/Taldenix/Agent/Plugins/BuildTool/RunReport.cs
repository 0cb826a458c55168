/*
 * Renders a stored build run into the tool result. Outcome sets the status, diagnostic and
 * incomplete reason, Evidence lists the run, its output log and its test report, and Header writes
 * summary lines. Frame and Units split the record for paging: Frame keeps a copy with the three
 * list fields emptied, and Units turns each entry of those lists into a text unit tagged with the
 * same field path. The text helpers format steps, diagnostics and test failures with
 * invariant-culture numbers and print only the fields that are present.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;

namespace Taldenix.Agent.Plugins.BuildTool;

internal static class RunReport
{
    /// <summary>
    /// The listed tool names pair with the {0} and {1} placeholders in order.
    /// </summary>
    private static readonly ToolText StillRunning = new(
    [
        new ToolClause("The run is still running.", []),
        new ToolClause(
            "Wait for it with {0} and waitMs, or stop it with {1}.",
            ["build_result", "build_cancel"]),
    ]);

    public static void Outcome(ToolResultBuilder result, JsonObject runData, bool query)
    {
        ArgumentNullException.ThrowIfNull(result);
        var state = RunOutcome.Text(runData["state"]) ?? "unknown";
        var reportState = RunOutcome.Text(runData["reportState"]) ?? "missing";
        var logState = RunOutcome.Text(runData["logState"]) ?? "missing";
        // A record without a state, or with the literal state unknown, cannot be read, so it is
        // marked inconsistent and nothing else is set.
        if (state == "unknown")
        {
            result.Status = ToolStatus.Inconsistent;
            result.Diagnostic = ToolErrors.UnsupportedFormat(
                "run " + RunOutcome.Text(runData["runId"]));
            return;
        }

        // A running run's report may not exist yet, so it does not count as incomplete; complete
        // and not-applicable reports never do.
        var incomplete =
            state != "running" &&
            reportState is "missing" or "incomplete" or "unsupported-format";
        result.Diagnostic = RunOutcome.Diagnostic(runData);
        // A query reports whether the stored evidence is whole, not whether the run passed; for
        // example, a failed run with its report and log present still yields Succeeded.
        if (query)
        {
            result.Status = incomplete || logState == "missing"
                ? ToolStatus.Inconsistent
                : ToolStatus.Succeeded;
        }
        else
        {
            // A failed run takes the status of its host upgrade diagnostic when there is one; any
            // unrecognized state is inconsistent.
            result.Status = state switch
            {
                "running" or "succeeded" => ToolStatus.Succeeded,
                "cancelled" => ToolStatus.Cancelled,
                "failed" => RunOutcome.HostUpgradeDiagnostic(runData)?.Status ?? ToolStatus.Failed,
                "interrupted" => ToolStatus.Failed,
                _ => ToolStatus.Inconsistent,
            };
        }

        // A missing report outranks a missing log, so only one reason is recorded.
        if (incomplete)
        {
            result.IncompleteReason = IncompleteReason.ReportMissing;
        }
        else if (logState == "missing")
        {
            result.IncompleteReason = IncompleteReason.LogMissing;
        }
    }

    public static void Evidence(
        ToolResultBuilder result,
        JsonObject runData,
        BuildRunStore store,
        Guid runId)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(store);
        // The run entry is always marked present, while the log's presence is checked on disk.
        result.AddEvidence(new ToolEvidence(
            EvidenceKind.Run,
            runId.ToString("D"),
            true));
        var outputPath = store.OutputPath(runId);
        var outputExists = File.Exists(outputPath);
        result.AddEvidence(new ToolEvidence(
            EvidenceKind.Log,
            outputPath,
            outputExists,
            outputExists ? null : "output.log was not written."));
        var reportState = RunOutcome.Text(runData["reportState"]) ?? "missing";
        // A not-applicable report adds no report evidence at all.
        if (reportState == "not-applicable")
        {
            return;
        }

        var report = Path.Combine(store.ReportsDirectory(runId), "result.trx");
        // The report counts as present only when complete; any state other than the listed ones,
        // including incomplete, gets the parse message.
        result.AddEvidence(new ToolEvidence(
            EvidenceKind.Report,
            report,
            reportState == "complete",
            reportState switch
            {
                "complete" => null,
                "missing" when RunOutcome.Text(runData["state"]) == "running" =>
                    "The test step has not written its report yet.",
                "missing" => "result.trx was not written.",
                "unsupported-format" => "The run is in a format this reader does not know.",
                _ => "result.trx is incomplete or could not be parsed.",
            }));
    }

    public static void Header(ToolResultBuilder result, JsonObject runData)
    {
        ArgumentNullException.ThrowIfNull(result);
        var state = RunOutcome.Text(runData["state"]) ?? "unknown";
        result.AddLine($"Run {RunOutcome.Text(runData["runId"])}: {state}");
        if (RunOutcome.Text(runData["target"]) is { } target)
        {
            result.AddLine("Target: " + target);
        }

        if (RunOutcome.Text(runData["workspace"]) is { } workspace)
        {
            result.AddLine("Workspace: " + workspace);
        }

        if (RunOutcome.Text(runData["configuration"]) is { } configuration)
        {
            result.AddLine("Configuration: " + configuration);
        }

        if (runData["selection"] is JsonObject selection)
        {
            result.AddLine("Selection: " + JsonNodes.Compact(JsonNodes.ToElement(selection)));
        }

        var reportState = RunOutcome.Text(runData["reportState"]) ?? "missing";
        // Test counts are shown only when a report applies and a tests object exists.
        if (reportState != "not-applicable" && runData["tests"] is JsonObject tests)
        {
            result.AddLine(Counts(tests));
        }

        result.AddLine(
            $"Log: {RunOutcome.Text(runData["logState"])}. Report: {reportState}.");
        if (runData["hostUpgrade"] is JsonObject hostUpgrade)
        {
            result.AddLine(
                $"Host upgrade {RunOutcome.Text(hostUpgrade["id"])}: " +
                $"{RunOutcome.Text(hostUpgrade["state"])}. " +
                $"{RunOutcome.Text(hostUpgrade["message"])}");
        }

        if (runData["pluginInstall"] is JsonObject install)
        {
            // Without a plugin id, the line falls back to a generic label.
            var status = RunOutcome.Text(install["state"]) + ". " +
                RunOutcome.Text(install["message"]);
            result.AddLine(
                RunOutcome.Text(install["pluginId"]) is { Length: > 0 } plugin
                    ? $"Plugin {plugin} {RunOutcome.Text(install["version"])}: {status}"
                    : "Plugin install: " + status);
        }

        // A running run ends with guidance on waiting or cancelling.
        if (state == "running")
        {
            result.AddLine(StillRunning);
        }
    }

    public static JsonObject Frame(JsonObject runData)
    {
        ArgumentNullException.ThrowIfNull(runData);
        // Deep-cloned so clearing the lists leaves the caller's record intact; the cleared lists
        // are delivered through Units instead.
        var frame = (JsonObject)runData.DeepClone();
        frame["commands"] = new JsonArray();
        frame["diagnostics"] = new JsonArray();
        if (frame["tests"] is JsonObject tests)
        {
            tests["failures"] = new JsonArray();
        }

        return frame;
    }

    public static IReadOnlyList<PageUnit> Units(JsonObject runData)
    {
        ArgumentNullException.ThrowIfNull(runData);
        var units = new List<PageUnit>();
        // Units keep a fixed order: commands, then diagnostics, then test failures, each tagged
        // with the field path it came from.
        foreach (var step in Objects(runData["commands"]))
        {
            units.Add(new PageUnit(StepText(step), "commands", step));
        }

        foreach (var diagnostic in Objects(runData["diagnostics"]))
        {
            units.Add(new PageUnit(DiagnosticText(diagnostic), "diagnostics", diagnostic));
        }

        if (runData["tests"] is JsonObject tests)
        {
            foreach (var failure in Objects(tests["failures"]))
            {
                units.Add(new PageUnit(FailureText(failure), "tests.failures", failure));
            }
        }

        return units;
    }

    public static string StepText(JsonObject step)
    {
        // For example, index 2, phase test, state succeeded, exit 0 and durationMs 1530 give Step
        // 2 test: succeeded, exit 0, 1530 ms.
        var result = string.Create(
            CultureInfo.InvariantCulture,
            $"Step {RunOutcome.Number(step["index"])} " +
            $"{RunOutcome.Text(step["phase"])}: {RunOutcome.Text(step["state"])}");
        var exitCode = RunOutcome.Number(step["exitCode"]) is { } exit
            ? string.Create(CultureInfo.InvariantCulture, $", exit {exit}")
            : string.Empty;
        // Duration is read as a long, unlike the int fields, and is omitted when absent or
        // unreadable.
        var duration = step["durationMs"] is JsonValue durationNode &&
                durationNode.TryGetValue(out long milliseconds)
            ? string.Create(CultureInfo.InvariantCulture, $", {milliseconds} ms")
            : string.Empty;
        return result + exitCode + duration;
    }

    public static string DiagnosticText(JsonObject diagnostic)
    {
        // Severity defaults to error, matching RunOutcome.Error.
        var builder = new StringBuilder(RunOutcome.Text(diagnostic["severity"]) ?? "error");
        if (RunOutcome.Text(diagnostic["code"]) is { } code)
        {
            builder.Append(' ').Append(code);
        }

        if (RunOutcome.Text(diagnostic["path"]) is { } path)
        {
            builder.Append(" at ").Append(path);
            if (RunOutcome.Number(diagnostic["line"]) is { } line)
            {
                builder.Append('(').Append(
                    line.ToString(CultureInfo.InvariantCulture));
                if (RunOutcome.Number(diagnostic["column"]) is { } column)
                {
                    builder.Append(',').Append(
                        column.ToString(CultureInfo.InvariantCulture));
                }

                builder.Append(')');
            }
        }

        if (RunOutcome.Number(diagnostic["step"]) is { } step)
        {
            builder.Append(" in step ").Append(step.ToString(CultureInfo.InvariantCulture));
        }

        return builder.Append(": ").Append(RunOutcome.Text(diagnostic["message"])).ToString();
    }

    public static string FailureText(JsonObject failure)
    {
        var builder = new StringBuilder("Failed test ")
            .Append(RunOutcome.Text(failure["name"]));
        if (RunOutcome.Text(failure["path"]) is { } path)
        {
            builder.Append(" at ").Append(path);
            if (RunOutcome.Number(failure["line"]) is { } line)
            {
                builder.Append(':').Append(line.ToString(CultureInfo.InvariantCulture));
            }
        }

        builder.Append(": ").Append(RunOutcome.Text(failure["message"]));
        if (RunOutcome.Text(failure["stackTrace"]) is { } stack)
        {
            // Each stack line is indented two spaces and stripped of a trailing carriage return,
            // so traces with CRLF line ends render like those with LF.
            foreach (var line in stack.Split('\n'))
            {
                builder.Append("\n  ").Append(line.TrimEnd('\r'));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Missing or non-int counts print as unknown, and the report is called complete only when
    /// complete is a JSON true.
    /// </summary>
    private static string Counts(JsonObject tests) =>
        $"Tests: {NumberText(tests["passed"])} passed, {NumberText(tests["failed"])} failed, " +
        $"{NumberText(tests["skipped"])} skipped, {NumberText(tests["notRun"])} not run, " +
        $"{NumberText(tests["total"])} total, {NumberText(tests["matched"])} matched; the report is " +
        $"{(tests["complete"] is JsonValue value &&
            value.TryGetValue(out bool complete) &&
            complete
            ? "complete."
            : "incomplete.")}";

    internal static string NumberText(JsonNode? node) =>
        RunOutcome.Number(node) is { } count ? count.ToString(CultureInfo.InvariantCulture) : "unknown";

    /// <summary>
    /// A non-array node yields nothing, and non-object entries are skipped.
    /// </summary>
    private static IEnumerable<JsonObject> Objects(JsonNode? node) =>
        node is JsonArray array ? array.OfType<JsonObject>() : [];
}
