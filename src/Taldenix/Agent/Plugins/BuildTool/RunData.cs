namespace Taldenix.Agent.Plugins.BuildTool;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Renders run facts as JSON snapshots.</summary>
internal static class RunData
{
    /// <summary>The maximum number of diagnostics included in a snapshot.</summary>
    public const int MaximumDiagnostics = 20;

    /// <summary>The maximum number of test failures included in a snapshot.</summary>
    public const int MaximumFailures = 20;

    /// <summary>The run states after which a run no longer changes.</summary>
    public static readonly string[] TerminalStates = ["succeeded", "failed", "cancelled", "interrupted"];

    /// <summary>Renders the facts of a run.</summary>
    /// <param name="facts">The run facts.</param>
    /// <returns>The snapshot object.</returns>
    public static JsonObject ToJson(RunFacts facts)
    {
        // The selection is deep-cloned because a JsonNode can belong to only one parent, and
        // attaching the caller's node directly would throw if it already has a parent.
        JsonObject json = new()
        {
            ["runId"] = facts.RunId.ToString("D"),
            ["state"] = facts.State,
            ["workspace"] = facts.Workspace,
            ["target"] = facts.Target,
            ["configuration"] = facts.Configuration,
            ["selection"] = facts.Selection?.DeepClone(),
        };
        // Each step is projected as a nullable node so the array can be built from the typed
        // sequence; steps keep their recorded order.
        json["commands"] = new JsonArray(facts.Commands.Select<StepOutcome, JsonNode?>(step => new JsonObject
        {
            ["index"] = step.Index,
            ["phase"] = step.Phase,
            ["exitCode"] = step.ExitCode,
            ["state"] = step.State,
            ["durationMs"] = step.DurationMs,
        }).ToArray());
        // A missing receipt is written as an explicit null, so the key is present in every
        // snapshot rather than left out.
        json["hostUpgrade"] = facts.HostUpgrade is { } upgrade
            ? new JsonObject
            {
                ["id"] = upgrade.Id.ToString("D"),
                ["state"] = upgrade.State,
                ["message"] = upgrade.Message,
                ["version"] = upgrade.Version,
                ["build"] = upgrade.Build,
            }
            : null;
        // The install state enum is rendered through the camel-case policy, so a member named like
        // "InProgress" becomes "inProgress" to match the other JSON keys.
        json["pluginInstall"] = facts.PluginInstall is { } install
            ? new JsonObject
            {
                ["id"] = install.Id.ToString("D"),
                ["state"] = JsonNamingPolicy.CamelCase.ConvertName(install.State.ToString()),
                ["pluginId"] = install.PluginId,
                ["version"] = install.Version,
                ["message"] = install.Message,
            }
            : null;
        // At most MaximumDiagnostics entries are kept, taken from the front, so with 35
        // diagnostics only the first 20 appear and no count of the dropped ones is written.
        json["diagnostics"] = new JsonArray(facts.Diagnostics.Take(MaximumDiagnostics).Select(Diagnostic).ToArray());
        json["tests"] = Tests(facts.Tests);
        json["logState"] = facts.LogState;
        json["reportState"] = facts.ReportState;
        return json;
    }

    /// <summary>Renders the snapshot of a run that is not known.</summary>
    /// <param name="runId">The requested run identifier.</param>
    /// <returns>The snapshot object.</returns>
    public static JsonObject Unknown(Guid runId)
    {
        // This placeholder mirrors every key that ToJson writes, with nulls and empty arrays, so
        // readers can rely on the same shape for known and unknown runs.
        return new JsonObject
        {
            ["runId"] = runId.ToString("D"),
            ["state"] = "unknown",
            ["workspace"] = null,
            ["target"] = null,
            ["configuration"] = null,
            ["selection"] = null,
            ["commands"] = new JsonArray(),
            ["hostUpgrade"] = null,
            ["pluginInstall"] = null,
            ["diagnostics"] = new JsonArray(),
            ["tests"] = Tests(TestOutcome.None),
            ["logState"] = "missing",
            ["reportState"] = "unsupported-format",
        };
    }

    /// <summary>Renders a build diagnostic.</summary>
    /// <param name="error">The diagnostic.</param>
    /// <returns>The diagnostic object.</returns>
    public static JsonNode Diagnostic(BuildError error)
    {
        // The diagnostic text is written under "message" to match the key used for test failures.
        return new JsonObject
        {
            ["severity"] = error.Severity,
            ["code"] = error.Code,
            ["path"] = error.Path,
            ["line"] = error.Line,
            ["column"] = error.Column,
            ["message"] = error.Text,
        };
    }

    /// <summary>Renders a test failure with the source location taken from its stack trace.</summary>
    /// <param name="failure">The failure.</param>
    /// <returns>The failure object.</returns>
    public static JsonNode Failure(TestFailure failure)
    {
        (string? path, int? line) = TrxReader.Location(failure.StackTrace);
        // The path and line come from parsing the stack trace and are null when no location can be
        // read from it.
        return new JsonObject
        {
            ["name"] = failure.FullyQualifiedName,
            ["message"] = failure.Message,
            ["stackTrace"] = failure.StackTrace,
            ["path"] = path,
            ["line"] = line,
        };
    }

    /// <summary>Renders the test counts.</summary>
    /// <param name="tests">The test outcome.</param>
    /// <returns>The counts object.</returns>
    public static JsonObject Counts(TestOutcome tests)
    {
        return new JsonObject
        {
            ["passed"] = tests.Passed,
            ["failed"] = tests.Failed,
            ["skipped"] = tests.Skipped,
            ["notRun"] = tests.NotRun,
            ["total"] = tests.Total,
            ["matched"] = tests.Matched,
            ["complete"] = tests.Complete,
        };
    }

    /// <summary>Renders the test counts with the bounded failure details.</summary>
    /// <param name="tests">The test outcome.</param>
    /// <returns>The tests object.</returns>
    private static JsonObject Tests(TestOutcome tests)
    {
        JsonObject json = Counts(tests);
        // Failures are capped at MaximumFailures, taken from the front, while the counts above
        // still report the full failed number.
        json["failures"] = new JsonArray(tests.Failures.Take(MaximumFailures).Select(Failure).ToArray());
        return json;
    }
}
