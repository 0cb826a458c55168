/*
 * Handles build_targets as follows. It checks the input, starts or resumes a page through the
 * pager, and loads the workspace configuration. It then collects actions, discovered targets and
 * prerequisites as page units, in that order. The pager fills the result from the cursor's next
 * position. If some project files were skipped, the result is marked partial. Any input, paging or
 * configuration problem instead returns a result holding only a diagnostic.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTargets;

/// <summary>Lists what a machine can build (<c>build_targets</c>). Read only: invokes no build.</summary>
internal sealed class BuildTargetsTool(ToolImplementation implementation, BuildPager pager) : IAgentToolHandler
{
    /// <inheritdoc />
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The workspace value here only labels refusals; when it is absent, the label is "working
        // directory".
        string target = ToolFields.OptionalText(input, "workspace") ?? "working directory";
        // NUL rejection runs first, so Begin is never called for input that holds NUL.
        if (ToolInputRules.RejectNul(input) is { } nul) return Refuse(context, target, nul);
        if (pager.Begin(input, context.Owner, "build_targets",
            out var request, out var cursorKey, out var cursor) is { } pagingProblem)
        {
            return Refuse(context, target, pagingProblem);
        }

        var (configuration, problem) = await BuildWorkspaces.ConfigurationAsync(
            input, context, cancellationToken).ConfigureAwait(false);
        // ConfigurationAsync yields either a configuration or a problem, so a null configuration
        // is refused with that problem.
        if (configuration is null) return Refuse(context, target, problem!);
        var listing = await BuildDiscovery.TargetsAsync(
            context.Files, context.OperationPolicy, configuration.Workspace, cancellationToken)
            .ConfigureAwait(false);
        var prerequisites = await BuildDiscovery.PrerequisitesAsync(
            context.Files, configuration, cancellationToken).ConfigureAwait(false);
        // Unit order fixes page order: actions first, then targets, then prerequisites. Each unit
        // carries its text, a section name and its JSON.
        var units = BuildWorkspaceResults.ActionUnits(configuration).ToList();
        units.AddRange(listing.Targets.Select(target => new PageUnit(TargetText(target), "targets", TargetJson(target))));
        units.AddRange(prerequisites.Select(prerequisite => new PageUnit(PrerequisiteText(prerequisite),
            "prerequisites", new JsonObject
            {
                ["name"] = prerequisite.Name,
                ["state"] = prerequisite.State,
                ["detail"] = prerequisite.Detail
            })));
        // request is set whenever Begin reports no problem, and its MaxBytes is passed to the
        // builder.
        var result = new ToolResultBuilder(implementation, context.AvailableTools, configuration.Workspace, request!.MaxBytes);
        BuildWorkspaceResults.ConfigurationHeader(result, configuration);
        result.Data["workspace"] = configuration.Workspace;
        result.Data["configHash"] = configuration.ConfigHash;
        result.Data["profiles"] = BuildWorkspaceResults.ProfileNames(configuration);
        // The three arrays start empty. Fill places units into them, starting at the cursor's
        // Next, or at 0 on a first call.
        result.Data["actions"] = new JsonArray();
        result.Data["targets"] = new JsonArray();
        result.Data["prerequisites"] = new JsonArray();
        pager.Fill(result, result.Data, units, cursor?.Next ?? 0, cursorKey!, null);
        if (listing.Skipped)
        {
            // ??= keeps a status or reason that Fill already set instead of overwriting it.
            result.Status ??= ToolStatus.Partial;
            result.IncompleteReason ??= IncompleteReason.SkippedItems;
            // 2L * 1024 * 1024 is 2,097,152 bytes, which ByteSize.Format renders for the message.
            result.AddLine($"Some project files were not read: the operation policy refused them, "
                + $"they are larger than {ByteSize.Format(2L * 1024 * 1024)}, "
                + $"they do not parse, or more than {500} were found.");
        }
        return result.Build();
    }

    /// <summary>
    /// A refusal carries only the diagnostic, with a fixed 32768 passed where a request's MaxBytes
    /// would go. An empty target label becomes "request".
    /// </summary>
    private AgentToolResult Refuse(
        AgentToolExecutionContext context, string target, ToolDiagnostic problem) =>
        new ToolResultBuilder(implementation, context.AvailableTools,
            string.IsNullOrEmpty(target) ? "request" : target, 32768)
        { Diagnostic = problem }.Build();

    private static JsonObject TargetJson(BuildTarget target) => new()
    {
        ["path"] = target.Path,
        ["kind"] = target.Kind,
        ["frameworks"] = new JsonArray([.. target.Frameworks.Select(framework => (JsonNode?)JsonValue.Create(framework))]),
        ["frameworksComplete"] = target.FrameworksComplete,
        ["runner"] = target.Runner
    };

    /// <summary>
    /// For example, kind "csproj", path "src/App.csproj", frameworks net8.0 and net9.0, incomplete,
    /// with runner "dotnet", gives "csproj src/App.csproj [net8.0, net9.0, more unknown] runner
    /// dotnet".
    /// </summary>
    private static string TargetText(BuildTarget target) =>
        $"{target.Kind} {target.Path} [{string.Join(", ", target.Frameworks)}{(target.FrameworksComplete ? string.Empty : ", more unknown")}]"
        + (target.Runner is null ? string.Empty : " runner " + target.Runner);

    /// <summary>
    /// For example, name "sdk" with state "missing" and no detail gives "Prerequisite sdk:
    /// missing".
    /// </summary>
    private static string PrerequisiteText(PrerequisiteState prerequisite) =>
        $"Prerequisite {prerequisite.Name}: {prerequisite.State}"
        + (prerequisite.Detail is null ? string.Empty : " (" + prerequisite.Detail + ")");
}
