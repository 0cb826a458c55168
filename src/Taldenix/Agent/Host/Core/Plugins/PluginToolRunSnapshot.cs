using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>One plugin tool as the model is told of it for a run.</summary>
internal sealed record PluginAdvertisedTool(
    string Name,
    string Description,
    JsonElement InputSchema,
    bool RuntimeTool,
    bool RequiresSequentialExecution,
    bool ProtectedResults);

/// <summary>
/// The plugin tools, tool help, instructions and parameter descriptions one run may use, captured
/// from a publication when the run is prepared, so every turn of the run sees the same set even
/// when publication changes mid-run.
/// </summary>
internal sealed class PluginToolRunSnapshot
{
    private readonly ImmutableDictionary<string, PublishedPluginTool> tools;

    private PluginToolRunSnapshot(
        ImmutableDictionary<string, PublishedPluginTool> tools,
        IReadOnlyList<AvailableAgentTool> availableTools,
        IReadOnlyList<PluginAdvertisedTool> advertised,
        ImmutableDictionary<string, ToolParameters> parameters,
        IReadOnlyDictionary<string, string> coreToolParameters,
        ImmutableArray<ToolGroupHelp> toolHelp,
        ImmutableArray<PublishedPluginInstruction> instructions)
    {
        this.tools = tools;
        AvailableTools = availableTools;
        Advertised = advertised;
        Parameters = parameters;
        CoreToolParameters = coreToolParameters;
        ToolHelp = toolHelp;
        Instructions = instructions;
    }

    internal IReadOnlyList<AvailableAgentTool> AvailableTools { get; }
    internal IReadOnlyList<PluginAdvertisedTool> Advertised { get; }
    /// <summary>Each plugin tool's parameter names with the descriptions its plugin declared.</summary>
    internal ImmutableDictionary<string, ToolParameters> Parameters { get; }
    /// <summary>The parameter descriptions that built-in tools share.</summary>
    internal IReadOnlyDictionary<string, string> CoreToolParameters { get; }
    internal ImmutableArray<ToolGroupHelp> ToolHelp { get; }
    internal ImmutableArray<PublishedPluginInstruction> Instructions { get; }
    /// <summary>Which generation's tool stands behind each advertised name: a run whose stamp changes binds other tools.</summary>
    internal string BindingStamp => string.Join('\0', AvailableTools.Select(tool => $"{tool.ProviderName}\u0001{tool.PluginId}\u0001{tool.GenerationId}\u0001{tool.ToolId}"));

    /// <summary>The planned plugin tool of that provider name, or null when the run has none.</summary>
    internal PublishedPluginTool? Find(string name) => tools.GetValueOrDefault(name);

    /// <summary>
    /// Takes the registered static tools of every generation and the ready dynamic-source tools
    /// whose scope reaches this project, session or worker and whose switch is not off. A tool
    /// that needs a process is left out when processes are unavailable, and a read-only run
    /// keeps only read-only compatible tools. The first generation in ordinal plugin order keeps a
    /// provider name claimed twice.
    /// </summary>
    internal static PluginToolRunSnapshot Capture(
        PluginPublication publication,
        Guid projectId,
        Guid? sessionId,
        Guid? workerId,
        PermissionMode mode,
        ProcessCapabilities capabilities,
        ImmutableHashSet<ToolSourceSwitch> disabled)
    {
        ArgumentNullException.ThrowIfNull(publication);
        ArgumentNullException.ThrowIfNull(disabled);
        var planned = ImmutableDictionary.CreateBuilder<string, PublishedPluginTool>(StringComparer.Ordinal);
        var available = new List<AvailableAgentTool>();
        var advertised = new List<PluginAdvertisedTool>();
        var parameters = ImmutableDictionary.CreateBuilder<string, ToolParameters>(StringComparer.Ordinal);
        var coreParameters = new Dictionary<string, string>(StringComparer.Ordinal);
        var help = ImmutableArray.CreateBuilder<ToolGroupHelp>();

        bool Usable(PublishedPluginTool tool)
            => tool.IsRegistered && !tool.IsFenced && !publication.LeftOutTools.Contains(tool)
                && !(tool.Definition.RequiresProcess && capabilities?.UnavailableReason is not null)
                && (mode != PermissionMode.ReadOnly || tool.Definition.ReadOnlyCompatible);

        void Add(PublishedPluginGeneration generation, PublishedPluginTool tool, string sourceId, string sourceKey, bool runtimeTool)
        {
            var name = tool.Identity.ProviderName;
            if (!Usable(tool) || !planned.TryAdd(name, tool)) return;
            available.Add(new AvailableAgentTool(name, generation.Candidate.PluginId, generation.GenerationId,
                tool.Identity.ToolId, sourceId, sourceKey, tool.Definition.Description, tool.Definition.Effect));
            advertised.Add(new PluginAdvertisedTool(name, tool.Definition.Description, tool.Definition.InputSchema,
                runtimeTool, tool.Definition.RequiresSequentialExecution, tool.Definition.ProtectedResults));
            parameters[name] = new ToolParameters(tool.ParameterNames, generation.ToolParameters);
        }

        bool Reaches(PublishedPluginToolInstance instance)
            => instance.Scope.Kind switch
            {
                ToolSourceScopeKind.ProjectScoped => instance.Scope.OwnerId == projectId,
                ToolSourceScopeKind.ConversationOwned => instance.Scope.OwnerId is { } owner
                    && (owner == sessionId || owner == workerId),
                _ => true,
            };

        bool SwitchedOff(string pluginId, string sourceId, PublishedPluginToolInstance instance)
            => disabled.Any(item => item.PluginId == pluginId && item.SourceId == sourceId && item.ProjectId == projectId
                && (item.ControlKey is null ? item.SourceKey == instance.SourceKey : item.ControlKey == instance.ControlKey));

        foreach (var (_, generation) in publication.Generations.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            foreach (var (_, tool) in generation.Tools.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                Add(generation, tool, tool.Identity.SourceId, tool.Identity.SourceKey, runtimeTool: false);
            foreach (var (sourceId, producer) in generation.ToolSources.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                foreach (var (_, instance) in producer.Instances.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                {
                    if (instance.State is not (ToolSourceState.Ready or ToolSourceState.Available or ToolSourceState.Offering or ToolSourceState.Complete)
                        || !Reaches(instance) || SwitchedOff(generation.Candidate.PluginId, sourceId, instance))
                        continue;
                    foreach (var (_, tool) in instance.Tools.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                        Add(generation, tool, sourceId, instance.SourceKey, producer.Declaration.RuntimeTools);
                }
            }
            foreach (var (name, description) in generation.ToolParameters)
                coreParameters.TryAdd(name, description);
            foreach (var (_, document) in generation.ToolHelp.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                if (document.IsRegistered)
                    help.Add(new ToolGroupHelp(document.GroupName, generation.Candidate.PluginId, generation.GenerationId, document.Content));
            }
        }

        return new PluginToolRunSnapshot(planned.ToImmutable(), available.AsReadOnly(), advertised.AsReadOnly(),
            parameters.ToImmutable(), coreParameters.AsReadOnly(), help.ToImmutable(),
            PluginAgentContext.Capture(publication));
    }
}
