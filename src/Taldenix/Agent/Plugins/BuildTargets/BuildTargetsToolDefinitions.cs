/*
 * Declares the read-only build_targets tool definition once, reusing the name constant as its Id,
 * taking the workspace schema wrapped by the paged input helper, and keeping its output by page.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTargets
{
    // The contract for the build_targets inventory: its name, its description and
    // the one parameter it takes, `workspace`.
    internal static class BuildTargetsToolDefinitions
    {
        /// <summary>
        /// Also serves as the definition's Id, so the tool name is written in only one place.
        /// </summary>
        public const string Targets = "build_targets";

        /// <summary>
        /// The getter returns the same instance each time. A null OutputSchema declares no output
        /// shape.
        /// </summary>
        public static AgentToolDefinition TargetsDefinition { get; } = new(
            Id: Targets,
            Description:
                "List what a workspace can build, read from its files only: the build actions and build " +
                "profiles of .agent-ds/project.json, its solutions and projects with their target " +
                "frameworks, which projects are test projects and their test runner, and prerequisites: " +
                "each build profile's launcher, dotnet on the host PATH and the SDK global.json requests. " +
                "It runs no build, restore or script.",
            InputSchema: ToolSchemas.Input(
                ToolSchemas.Paged(new JsonObject { ["workspace"] = BuildWorkspaceInputs.WorkspaceSchema() })),
            OutputSchema: null,
            Effect: ToolEffect.Read,
            RequiresSequentialExecution: false)
        {
            // Set in the initializer rather than passed to the constructor. Paged here matches the
            // paged input schema.
            OutputKeep = ToolOutputKeep.Paged
        };
    }
}
