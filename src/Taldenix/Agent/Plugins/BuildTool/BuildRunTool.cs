/*
 * Starts a build run for either a named workspace action or a restore or build of a project file.
 * The input is checked for NUL characters and the timeout and wait values are read with defaults.
 * Then BuildAdmission.AdmitAsync receives a callback that turns the resolved configuration into a
 * recipe. Action recipes come from BuildRecipes.Action. Otherwise the callback resolves the
 * project path and optional launcher profile inside the workspace and builds a one-step recipe
 * plus a RunRequest. A failure inside the callback returns a Choice that carries only a
 * diagnostic.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTool;

internal sealed class BuildRunTool : IAgentToolHandler
{
    private BuildToolServices services;
    public BuildRunTool(BuildToolServices services) => this.services = services;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context,
                                                         CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // JsonElement.GetProperty throws when "request" is absent, so a missing request fails
        // before any refusal path.
        var request = input.GetProperty("request");
        string kind = ToolFields.Text(request, "kind");
        // The refusal label is the action name for actions and the target otherwise, with
        // "request" as the fallback when that field is missing.
        string target = ToolFields.OptionalText(request, kind == "action" ? "actionName" : "target") ?? "request";
        var diagnostic = ToolInputRules.RejectNul(input);
        if (diagnostic != null) return BuildResults.Refuse(services, context, target, diagnostic);
        // The defaults are 600000 ms for the timeout and 120000 ms for the wait.
        int timeout = ToolFields.Integer(input, "timeoutMs", 600000);
        int wait = ToolFields.Integer(input, "waitMs", 120000);
        if (kind == "action")
        {
            string name = ToolFields.Text(request, "actionName");
            // Each actionValues entry must be a JSON string, because GetString throws on other
            // value kinds. Without actionValues the map is empty. Keys compare ordinally.
            var values = request.TryGetProperty("actionValues", out var valuesValue)
                ? valuesValue.EnumerateObject().ToDictionary(property => property.Name, property => property.Value.GetString()!, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
            // The action callback ignores the run id and the store, because the recipe depends
            // only on configuration, name, values and shell.
            return await new BuildAdmission(services).AdmitAsync(target, input, context, timeout, wait,
                    (configuration, _, _) => Task.FromResult(BuildRecipes.Action(configuration, name, values, services.Shell)), cancellationToken)
                .ConfigureAwait(false);
        }
        // Every kind other than "action" reaches this point. Operation "restore" selects a restore
        // and any other value selects a build.
        string operation = ToolFields.Text(request, "operation");
        string projectTarget = ToolFields.Text(request, "target");
        string configurationName = ToolFields.OptionalText(request, "configuration") ?? "Debug";
        string? framework = ToolFields.OptionalText(request, "framework");
        bool restore = ToolFields.Flag(request, "restore", false);
        // Both values are checked before admission. Because of ??, a bad configuration is reported
        // even when the framework is also bad.
        diagnostic = BuildInputs.Argument("request.configuration", configurationName)
            ?? BuildInputs.Argument("request.framework", framework);
        if (diagnostic != null) return BuildResults.Refuse(services, context, target, diagnostic);
        return await new BuildAdmission(services).AdmitAsync(target, input, context, timeout, wait, async (configuration, _, _) =>
        {
            // The target is resolved against the workspace, and a null path ends the callback with
            // its diagnostic.
            var (path, pathDiagnostic) = await BuildWorkspaces.FileAsync("request.target", projectTarget,
                configuration.Workspace, context, cancellationToken).ConfigureAwait(false);
            if (path == null) return new BuildAdmission.Choice(null, null, pathDiagnostic);
            // The profile is optional, and when present its Launcher is passed to Typed to wrap
            // the arguments.
            var (profile, profileDiagnostic) = BuildRecipes.Profile(configuration.Configuration,
                ToolFields.OptionalText(request, "profile"), "request.profile");
            if (profileDiagnostic != null) return new BuildAdmission.Choice(null, null, profileDiagnostic);
            // The restore flag only affects the build branch.
            var arguments = operation == "restore"
                ? RecipeSteps.Restore(path)
                : RecipeSteps.Build(path, configurationName, framework, restore);
            // The recipe has one step that runs in the workspace directory. For a restore, the
            // RunRequest gets a null configuration. Its last flag is false here, where the test
            // tool passes true.
            return new BuildAdmission.Choice(new BuildRunRecipe(null, "build",
                [new BuildRunStep(RecipeSteps.Typed(profile?.Launcher, configuration.Workspace, arguments),
                    configuration.Workspace, null)], null, new Dictionary<string, string>(), null),
                new RunRequest(path, operation == "restore" ? null : configurationName, null, false), null);
        }, cancellationToken).ConfigureAwait(false);
    }
}
