using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>The per-tool descriptors of the model-visible dispatch surface.</summary>
internal static class BuildToolDefinitions
{
    /// <summary>The project action discovery tool.</summary>
    public const string List = "build_list";

    /// <summary>The background build-or-action tool.</summary>
    public const string Run = "build_run";

    /// <summary>The background test tool.</summary>
    public const string Test = "test_run";

    /// <summary>The wait and report tool.</summary>
    public const string Result = "build_result";

    /// <summary>The cancellation tool.</summary>
    public const string Cancel = "build_cancel";

    /// <summary>The garbage collection tool.</summary>
    public const string Cleanup = "build_run_cleanup";

    /// <summary>The descriptor of <see cref="List"/>.</summary>
    public static AgentToolDefinition ListDefinition { get; } = new(
        List,
        "List the named build actions of a workspace's .agent-ds/project.json, with each action's purpose, description, parameters and steps, and this conversation's finished runs with their runId, state and endedAt, newest first.",
        ToolSchemas.Input(ToolSchemas.Paged(new JsonObject { ["workspace"] = BuildWorkspaceInputs.WorkspaceSchema() }), []),
        default,
        ToolEffect.ReadOnly,
        RequiresSequentialExecution: true) { OutputKeep = ToolOutputKeep.Latest };

    /// <summary>The descriptor of <see cref="Run"/>.</summary>
    public static AgentToolDefinition RunDefinition { get; } = new(
        Run,
        "Run a named action from .agent-ds/project.json or a typed dotnet restore/build. An action request takes actionName and actionValues; a dotnet request takes operation and target. Wait up to waitMs (default 120000). A still-running run returns its runId for later reading, waiting or cancellation. timeoutMs stops runaway runs. Only one build runs per conversation and per workspace at a time.",
        ToolSchemas.Input(new JsonObject
        {
            ["workspace"] = BuildWorkspaceInputs.WorkspaceSchema(),
            ["request"] = new JsonObject
            {
                ["oneOf"] = new JsonArray(
                    ToolSchemas.Shape(new JsonObject
                    {
                        ["kind"] = ToolSchemas.Const("action"),
                        ["actionName"] = ToolSchemas.Text(),
                        ["actionValues"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["additionalProperties"] = new JsonObject { ["type"] = "string" },
                        },
                    }, ["kind", "actionName"]),
                    ToolSchemas.Shape(new JsonObject
                    {
                        ["kind"] = ToolSchemas.Const("dotnet"),
                        ["operation"] = ToolSchemas.Enum(["restore", "build"]),
                        ["target"] = ToolSchemas.Text(),
                        ["profile"] = ToolSchemas.Text(),
                        ["configuration"] = ToolSchemas.Text(),
                        ["framework"] = ToolSchemas.Text(),
                        ["restore"] = ToolSchemas.Boolean(),
                    }, ["kind", "operation", "target"])),
            },
            ["timeoutMs"] = ToolSchemas.Integer(1, 3_600_000),
            ["waitMs"] = ToolSchemas.Integer(0, 600_000),
        }, ["request"]),
        default,
        ToolEffect.ExternalWrite,
        RequiresSequentialExecution: false) { RequiresProcess = true };

    /// <summary>The descriptor of <see cref="Test"/>.</summary>
    public static AgentToolDefinition TestDefinition { get; } = new(
        Test,
        "Run dotnet test for one testProject with an explicit selection: exact testNames, all required traits, a VSTest filter, or all. Wait up to waitMs (default 120000). Results include passed, failed, skipped and not-run counts and failure messages/locations. Zero matches, a missing or broken report, or nonzero exit never passes. A still-running run returns its runId for later reading, waiting or cancellation.",
        ToolSchemas.Input(new JsonObject
        {
            ["workspace"] = BuildWorkspaceInputs.WorkspaceSchema(),
            ["testProject"] = ToolSchemas.Text(),
            ["profile"] = ToolSchemas.Text(),
            ["configuration"] = ToolSchemas.Text(),
            ["framework"] = ToolSchemas.Text(),
            ["selection"] = new JsonObject
            {
                ["oneOf"] = new JsonArray(
                    ToolSchemas.Shape(new JsonObject
                    {
                        ["kind"] = ToolSchemas.Const("names"),
                        ["testNames"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["items"] = ToolSchemas.Text() },
                    }, ["kind", "testNames"]),
                    ToolSchemas.Shape(new JsonObject
                    {
                        ["kind"] = ToolSchemas.Const("traits"),
                        ["traits"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["minItems"] = 1,
                            ["items"] = ToolSchemas.Shape(new JsonObject
                            {
                                ["traitName"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[A-Za-z_][A-Za-z0-9_.]*$" },
                                ["value"] = ToolSchemas.Text(),
                            }, ["traitName", "value"]),
                        },
                    }, ["kind", "traits"]),
                    ToolSchemas.Shape(new JsonObject
                    {
                        ["kind"] = ToolSchemas.Const("filter"),
                        ["filter"] = new JsonObject { ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 4096 },
                    }, ["kind", "filter"]),
                    ToolSchemas.Shape(new JsonObject { ["kind"] = ToolSchemas.Const("all") }, ["kind"])),
            },
            ["restore"] = ToolSchemas.Boolean(),
            ["noBuild"] = ToolSchemas.Boolean(),
            ["timeoutMs"] = ToolSchemas.Integer(1, 3_600_000),
            ["waitMs"] = ToolSchemas.Integer(0, 600_000),
        }, ["testProject", "selection"]),
        default,
        ToolEffect.ExternalWrite,
        RequiresSequentialExecution: false) { RequiresProcess = true };

    /// <summary>The descriptor of <see cref="Result"/>.</summary>
    public static AgentToolDefinition ResultDefinition { get; } = new(
        Result,
        "Read one section of a build or test run of this conversation, after waiting up to waitMs for a running run to end: summary (state, steps, the first diagnostics and test failures), diagnostics (every error and warning with file, line and code), tests (counts and every failure), log (the output lines) or artifacts (the log and report files). runId defaults to your latest run. One wait costs one call however long it lasts; waitMs defaults to 0.",
        ToolSchemas.Input(ToolSchemas.Paged(new JsonObject
        {
            ["runId"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$" },
            ["section"] = ToolSchemas.Enum(["summary", "diagnostics", "tests", "log", "artifacts"]),
            ["waitMs"] = ToolSchemas.Integer(0, 600_000),
        }), []),
        default,
        ToolEffect.ReadOnly,
        RequiresSequentialExecution: true) { OutputKeep = ToolOutputKeep.Latest };

    /// <summary>The descriptor of <see cref="Cancel"/>.</summary>
    public static AgentToolDefinition CancelDefinition { get; } = new(
        Cancel,
        "Stop a running build or test run of this conversation by its runId: ask it to stop, wait 5 s, force it, wait 5 s. settled is true only when its process tree has exited.",
        ToolSchemas.Input(new JsonObject
        {
            ["runId"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$" },
        }, ["runId"]),
        default,
        ToolEffect.ExternalWrite,
        RequiresSequentialExecution: false);

    /// <summary>The descriptor of <see cref="Cleanup"/>.</summary>
    public static AgentToolDefinition CleanupDefinition { get; } = new(
        Cleanup,
        "Remove this conversation's finished build runs by runId. A run that is still running, or not this conversation's, is not removed.",
        ToolSchemas.Input(new JsonObject
        {
            ["runIds"] = new JsonObject
            {
                ["type"] = "array",
                ["minItems"] = 1,
                ["maxItems"] = 64,
                ["uniqueItems"] = true,
                ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$" },
            },
        }, ["runIds"]),
        default,
        ToolEffect.LocalWrite,
        RequiresSequentialExecution: false);
}
