/*
 * Reads a run's JSON record into typed results. Diagnostic picks one diagnostic for a finished
 * run, trying in order a cancelled state, a host upgrade, a missing prerequisite, zero matched
 * tests and an incomplete report. Error turns a JSON diagnostic into a BuildError so
 * RunDiagnostics can classify it. Text and Number read string and int values and give null for
 * anything else.
 */
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;

namespace Taldenix.Agent.Plugins.BuildTool;

internal static class RunOutcome
{
    /// <summary>
    /// For example, a complete report with 5 matched and 0 failed gives succeeded, while 0 matched
    /// gives failed.
    /// </summary>
    public static string TestState(TestOutcome tests) =>
        tests is { Complete: true, Matched: > 0, Failed: not > 0 } ? "succeeded" : "failed";

    public static ToolDiagnostic? Diagnostic(JsonObject runData)
    {
        var state = Text(runData["state"]);
        if (state == "cancelled")
        {
            return ToolErrors.Cancelled();
        }

        if (state != "failed")
        {
            return null;
        }

        // Only a failed run gets here, and the first match wins, so a host upgrade hides
        // prerequisite and test problems.
        if (HostUpgradeDiagnostic(runData) is { } upgrade)
        {
            return upgrade;
        }

        if (runData["diagnostics"] is JsonArray diagnostics)
        {
            foreach (var diagnostic in diagnostics)
            {
                if (diagnostic is JsonObject node && RunDiagnostics.PrerequisiteOf(Error(node)) is { } missing)
                {
                    return ToolErrors.MissingPrerequisite(missing.Name, missing.Detail);
                }
            }
        }

        if (runData["tests"] is JsonObject tests &&
            tests["matched"] is JsonValue matched &&
            matched.TryGetValue(out int count) &&
            count == 0)
        {
            return ToolErrors.NoTestsMatched();
        }

        return Text(runData["reportState"]) == "incomplete"
            ? ToolErrors.ParseIncomplete("result.trx")
            : null;
    }

    /// <summary>Returns the typed host upgrade result behind a failed build-run read.</summary>
    public static ToolDiagnostic? HostUpgradeDiagnostic(JsonObject runData)
    {
        ArgumentNullException.ThrowIfNull(runData);
        if (Text(runData["state"]) != "failed" ||
            runData["diagnostics"] is not JsonArray diagnostics)
        {
            return null;
        }

        // Returns the diagnostic for the first object whose code is a known upgrade kind and that
        // has a non-empty message.
        foreach (var node in diagnostics.OfType<JsonObject>())
        {
            var code = Text(node["code"]);
            if (code is not null &&
                HostUpgradeKinds.FindCode(code) is { } upgrade &&
                Text(node["message"]) is { Length: > 0 } message)
            {
                return upgrade.Diagnostic(message);
            }
        }

        return null;
    }

    /// <summary>
    /// JSON diagnostics carry no command index, so -1 is used; a missing message becomes empty and
    /// a missing severity counts as an error.
    /// </summary>
    public static BuildError Error(JsonObject diagnostic) =>
        new(
            -1,
            Text(diagnostic["message"]) ?? string.Empty,
            Text(diagnostic["code"]),
            Text(diagnostic["path"]),
            Number(diagnostic["line"]),
            Number(diagnostic["column"]),
            Text(diagnostic["severity"]) ?? "error");

    public static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    public static int? Number(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out int number) ? number : null;
}
