/*
 * Turns one run's data into a section's result: a small output object plus a list of page units,
 * one per diagnostic, test failure, log line or artifact. Each output holds an empty array whose
 * key matches the name given to its units, with totals or counts beside it where the section has
 * them. Diagnostics, log and artifact data come from the run's output log and reports directory in
 * the store. Test failures come from the reports directory or, as a fallback, from the stored run
 * data.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>Splits one retained run into a small returned object shape and its cursorable source units.</summary>
internal static class RunSections
{
    internal static (JsonObject Output, IReadOnlyList<PageUnit> Units) Read(
        string section,
        JsonObject runData,
        BuildRunStore store,
        Guid runId)
    {
        switch (section)
        {
            case "summary":
                return (RunReport.Frame(runData), RunReport.Units(runData));
            case "diagnostics":
                return Diagnostics(runData, store, runId);
            case "tests":
                return Tests(runData, store, runId);
            case "log":
                return Log(store, runId);
            case "artifacts":
                return Artifacts(runData, store, runId);
            // An unknown section is thrown as an ArgumentException rather than returned as a tool
            // refusal.
            default:
                throw new ArgumentException("Unknown build result section.", nameof(section));
        }
    }

    static (JsonObject Output, IReadOnlyList<PageUnit> Units) Diagnostics(
        JsonObject runData, BuildRunStore store, Guid runId)
    {
        var entries = new List<JsonObject>();
        if (runData["diagnostics"] is JsonArray stored)
        {
            // Only stored missing-prerequisite entries are kept here, since every other diagnostic
            // is parsed again from the output log below. They are cloned because a
            // System.Text.Json node that already has a parent cannot join another tree.
            foreach (JsonObject missing in stored.OfType<JsonObject>()
                .Where(entry => RunOutcome.Text(entry["code"]) == "missing-prerequisite"))
            {
                entries.Add((JsonObject)missing.DeepClone());
            }
        }

        foreach (BuildError diagnostic in OutputLog.AllDiagnostics(OutputLog.Read(store.OutputPath(runId))))
        {
            JsonObject entry = (JsonObject)RunData.Diagnostic(diagnostic);
            // Each parsed diagnostic is tagged with the index of the command that produced it,
            // under the key step.
            entry["step"] = diagnostic.CommandIndex;
            entries.Add(entry);
        }

        // The total counts stored prerequisites and log diagnostics together, with the
        // prerequisites listed first.
        var output = new JsonObject { ["diagnostics"] = new JsonArray(), ["total"] = entries.Count };
        IEnumerable<PageUnit> units = entries.Select(entry =>
            new PageUnit(RunReport.DiagnosticText(entry), "diagnostics", entry));
        return (output, [.. units]);
    }

    static (JsonObject Output, IReadOnlyList<PageUnit> Units) Tests(JsonObject runData, BuildRunStore store, Guid runId)
    {
        // A run with no reportState is treated as missing, so its report directory is still
        // searched for a TRX file.
        string report = RunOutcome.Text(runData["reportState"]) ?? "missing";
        JsonObject counts = runData["tests"] as JsonObject ?? new JsonObject();
        IEnumerable<JsonObject> failures;
        if (report is not "not-applicable")
        {
            TrxResult? trx = TrxReader.Read(store.ReportsDirectory(runId));
            // A TRX file with failures wins. If the file is absent or has no failures, the
            // failures stored under tests are used instead, and with neither the list is empty.
            failures = trx is { Failures.Count: > 0 }
                ? trx.Failures.Select(failure => (JsonObject)RunData.Failure(failure))
                : (counts["failures"] as JsonArray)?.OfType<JsonObject>().Select(failure => (JsonObject)failure.DeepClone())
                    ?? [];
        }
        else
        {
            failures = [];
        }

        JsonObject summary = (JsonObject)counts.DeepClone();
        // The failures array is removed from the counts copy because the failures are delivered as
        // page units instead.
        summary.Remove("failures");
        var output = new JsonObject { ["counts"] = summary, ["failures"] = new JsonArray(), ["reportState"] = report };
        return (output, failures.Select(failure => new PageUnit(RunReport.FailureText(failure), "failures", failure))
            .ToList());
    }

    static (JsonObject Output, IReadOnlyList<PageUnit> Units) Log(BuildRunStore store, Guid runId)
    {
        IReadOnlyList<LogLine> lines = OutputLog.Read(store.OutputPath(runId));
        var output = new JsonObject { ["lines"] = new JsonArray(), ["total"] = lines.Count };
        // Each line becomes text such as "09:15:02.250 3 channel: text", with the time in UTC and
        // formatted in the invariant culture. Its data object holds the same fields under the keys
        // t, i, c and s.
        List<PageUnit> units = lines.Select(line => new PageUnit(
            string.Create(CultureInfo.InvariantCulture,
                $"{line.Time.UtcDateTime:HH:mm:ss.fff} {line.Step} {line.Channel}: {line.Text}"),
            "lines",
            new JsonObject
            {
                ["t"] = BuildRunStore.Time(line.Time),
                ["i"] = line.Step,
                ["c"] = line.Channel,
                ["s"] = line.Text
            })).ToList();
        return (output, units);
    }

    static (JsonObject Output, IReadOnlyList<PageUnit> Units) Artifacts(
        JsonObject runData, BuildRunStore store, Guid runId)
    {
        // Builds one artifact entry from whether the file exists now. A missing file gets a null
        // size and the given reason, and an existing one gets its length and a null reason.
        JsonObject Item(string kind, string path, string missing)
        {
            var file = new FileInfo(path);
            return new JsonObject
            {
                ["kind"] = kind,
                ["path"] = path,
                ["sizeBytes"] = file.Exists ? file.Length : null,
                ["available"] = file.Exists,
                ["reason"] = file.Exists ? null : missing
            };
        }

        var items = new List<JsonObject> { Item("log", store.OutputPath(runId), "output.log was not written.") };
        string? outcome = RunOutcome.Text(runData["reportState"]);
        // Unlike the tests section, a run with no reportState lists no report artifact. Only the
        // log entry is always present.
        if (outcome is not null and not "not-applicable")
        {
            items.Add(Item("report", Path.Combine(store.ReportsDirectory(runId), "result.trx"),
                "result.trx was not written."));
        }

        var output = new JsonObject { ["items"] = new JsonArray() };
        IReadOnlyList<PageUnit> units = [.. items.Select(item => new PageUnit(FormatArtifactLine(item), "items", item))];
        return (output, units);
    }

    /// <summary>
    /// Renders an entry such as "log P (120 bytes)" when the file exists. A missing report renders
    /// as "report P is not available: result.trx was not written." because its size is null and its
    /// reason is set.
    /// </summary>
    internal static string FormatArtifactLine(JsonObject item) =>
        RunOutcome.Text(item["kind"]) + " " + RunOutcome.Text(item["path"]) +
        (item["sizeBytes"] is JsonValue size && size.TryGetValue<long>(out long bytes)
            ? string.Create(CultureInfo.InvariantCulture, $" ({bytes} bytes)")
            : string.Empty) + (RunOutcome.Text(item["reason"]) is { } reason ? " is not available: " + reason
                : string.Empty);
}
