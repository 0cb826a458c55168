/*
 * Starts a test run for a test project through the same admission path that the build tool uses.
 * Before admission, the handler checks for NUL characters, a valid test selection and valid
 * configuration and framework arguments. The callback resolves the project inside the workspace
 * and the optional launcher profile, then asks the run store for this run's test-results
 * directory. It builds a one-step test recipe whose filter comes from the selection, and passes
 * the selection JSON in the RunRequest.
 */
using System.Text.Json;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTool;

internal sealed class TestRunTool : IAgentToolHandler
{
    private BuildToolServices services;
    public TestRunTool(BuildToolServices services) => this.services = services;

    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context,
                                                         CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The testProject value is both the refusal label and the path that the callback resolves
        // later.
        string target = ToolFields.Text(input, "testProject");
        var diagnostic = ToolInputRules.RejectNul(input);
        if (diagnostic != null) return BuildResults.Refuse(services, context, target, diagnostic);
        int timeout = ToolFields.Integer(input, "timeoutMs", 600000);
        int wait = ToolFields.Integer(input, "waitMs", 120000);
        // Selection yields a parsed selection for the test filter and its JSON form for the
        // RunRequest.
        diagnostic = BuildInputs.Selection(input, out var selection, out var selectionJson);
        if (diagnostic != null) return BuildResults.Refuse(services, context, target, diagnostic);
        string configurationName = ToolFields.OptionalText(input, "configuration") ?? "Debug";
        string? framework = ToolFields.OptionalText(input, "framework");
        // Because of ??, a bad configuration is reported before a bad framework.
        diagnostic = BuildInputs.Argument("configuration", configurationName) ?? BuildInputs.Argument("framework", framework);
        if (diagnostic != null) return BuildResults.Refuse(services, context, target, diagnostic);
        bool restore = ToolFields.Flag(input, "restore", false);
        // The noBuild and restore flags are both forwarded to Test, and their combination is not
        // checked here.
        bool noBuild = ToolFields.Flag(input, "noBuild", false);
        return await new BuildAdmission(services).AdmitAsync(target, input, context, timeout, wait,
            async (configuration, runId, store) =>
            {
                var (path, pathDiagnostic) = await BuildWorkspaces.FileAsync("testProject",
                    target, configuration.Workspace, context, cancellationToken).ConfigureAwait(false);
                if (path == null) return new BuildAdmission.Choice(null, null, pathDiagnostic);
                var (profile, profileDiagnostic) = BuildRecipes.Profile(configuration.Configuration,
                    ToolFields.OptionalText(input, "profile"), "profile");
                if (profileDiagnostic != null) return new BuildAdmission.Choice(null, null, profileDiagnostic);
                // The results directory can only be fetched here, since the run id exists only
                // inside the callback.
                var arguments = RecipeSteps.Test(path, configurationName, framework, restore, noBuild,
                    await store.TestResultsDirectoryAsync(runId, cancellationToken).ConfigureAwait(false),
                    VsTestFilter.Build(selection));
                // The last RunRequest flag is true here, while the build tool passes false.
                return new BuildAdmission.Choice(new BuildRunRecipe(null, "test",
                    [new BuildRunStep(RecipeSteps.Typed(profile?.Launcher, configuration.Workspace, arguments),
                        configuration.Workspace, null)], null, new Dictionary<string, string>(), null),
                    new RunRequest(path, configurationName, selectionJson, true), null);
            }, cancellationToken).ConfigureAwait(false);
    }
}
