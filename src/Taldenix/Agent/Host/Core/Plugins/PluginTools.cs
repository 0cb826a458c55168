/*
 * Validates a plugin generation's manifest tool declarations on construction, then accepts tool
 * handler, tool-source and help registrations until PreparePublication turns them into an
 * immutable PluginToolRegistrations snapshot. Tool handlers and source bindings are tracked by two
 * PluginDeclaredBindings, each given a callback that withdraws the matching entry for this plugin
 * and generation from the publication state. The sourceGate lock serializes source and help
 * registration with preparation, and the prepared flag it guards makes later help registration
 * fail. Enable and disable switches for a declared source are read, changed and subscribed through
 * the shared ToolSourceSwitches, filtered to this plugin and source.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Owns one plugin generation's declared tools, tool sources and help.</summary>
public sealed class PluginTools : IPluginToolRegistry
{
    /// <summary>
    /// Guards sources, help and prepared; every shown mutation of them happens under this lock, so
    /// PreparePublication never sees a half-added entry.
    /// </summary>
    private readonly object sourceGate = new();
    private readonly PluginGenerationLifetime generation;
    private readonly PluginPublicationState publication;
    private readonly IPluginToolSchemaValidator schemas;
    private readonly ToolSourceSwitches switches;
    private readonly ToolSourceLogs logs;
    private readonly ImmutableDictionary<string,AgentToolDefinition> definitions;
    private readonly ImmutableDictionary<string,PluginToolSourceDeclaration> sourceDeclarations;
    private readonly ImmutableDictionary<string,string> parameters;
    private readonly PluginDeclaredBindings<IAgentToolHandler> tools;
    private readonly PluginDeclaredBindings<PluginToolSource> sourceBindings;
    /// <summary>
    /// An entry is added only after its binding registered successfully; on failure the source is
    /// retired instead.
    /// </summary>
    private readonly Dictionary<string,PluginToolSource> sources = new(StringComparer.Ordinal);
    private readonly Dictionary<string,PublishedToolHelp> help = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by PreparePublication; once true, RegisterHelpAsync throws InvalidOperationException.
    /// </summary>
    private bool prepared;

    internal PluginTools(PluginManifest manifest, PluginGenerationLifetime generation,
        PluginPublicationState publication, IPluginToolSchemaValidator schemas,
        ToolSourceSwitches switches, ToolSourceLogs logs)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The manifest must describe exactly this generation's plugin id and version, otherwise
        // the declarations would be published under the wrong plugin.
        if (manifest.Id!=generation.PluginId || manifest.Version!=generation.Version)
            throw new ArgumentException("Tool declarations must belong to this plugin generation.",
                nameof(manifest));
        (this.generation,this.publication,this.schemas,this.switches,this.logs)=
            (generation,publication,schemas,switches,logs);

        // Each declared tool is rebuilt and run through CopyDefinition, so a bad input schema,
        // effect or primary input makes construction throw rather than failing later at
        // publication.
        definitions=manifest.Tools.ToImmutableDictionary(tool=>tool.Id,tool=>
            CopyDefinition(new AgentToolDefinition(tool.Id,tool.Description,tool.InputSchema,
                tool.OutputSchema,tool.Effect,tool.RequiresSequentialExecution,tool.PrimaryInput),
                schemas),StringComparer.Ordinal);
        sourceDeclarations=manifest.ToolSources.ToImmutableDictionary(
            source=>source.Id,StringComparer.Ordinal);
        parameters=manifest.Parameters;
        // The withdraw callbacks capture the plugin and generation ids, so withdrawing removes
        // only this generation's entry and not one from a newer generation.
        tools=new PluginDeclaredBindings<IAgentToolHandler>(definitions.Keys,generation,publication,
            id=>publication.WithdrawTool(generation.PluginId,generation.GenerationId,id));
        sourceBindings=new PluginDeclaredBindings<PluginToolSource>(sourceDeclarations.Keys,
            generation,publication,
            id=>publication.WithdrawToolSource(generation.PluginId,generation.GenerationId,id));
        // Hands the generation a disposable so ToolSourceLogs.Retire for this plugin and
        // generation runs under the generation's lifetime.
        generation.OwnSubscription(new LogRetirement(logs,generation.PluginId,
            generation.GenerationId));
    }

    public ValueTask<IPluginRegistration> RegisterAsync(string toolId, IAgentToolHandler handler,
        CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Completes synchronously; cancellation is checked once before registering, and the
        // returned binding is the handle for the registration.
        return ValueTask.FromResult<IPluginRegistration>(tools.Register(toolId,handler));
    }

    public ValueTask<IPluginToolSourceRegistration> RegisterSourceAsync(string sourceId,
        CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<IPluginToolSourceRegistration>(RegisterSource(sourceId));
    }

    public ValueTask<IPluginRegistration> RegisterHelpAsync(string sourceId, string groupName,
        string helpJson, CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cheap argument checks and JSON parsing run before taking the lock, so a malformed help
        // document throws without holding sourceGate.
        RequireDeclaredSource(sourceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(groupName);
        ArgumentNullException.ThrowIfNull(helpJson);
        WorkflowHelpContent content=WorkflowHelpContent.Parse(helpJson);
        lock(sourceGate)
        {
            generation.ThrowIfFenced();
            if(prepared)throw new InvalidOperationException("Registration preparation is already complete.");
            // Help is keyed by source id alone, so a second call for the same source throws even
            // when it names a different group.
            if(help.ContainsKey(sourceId))
                throw new DuplicateRegistrationException("A source binds its help once per generation.");
            // Disposing or withdrawing this binding removes this source's help for this generation
            // from publication.
            PluginBinding<WorkflowHelpContent> binding=new(generation,content,publication,
                ()=>publication.WithdrawToolHelp(generation.PluginId,generation.GenerationId,sourceId));
            help.Add(sourceId,new PublishedToolHelp(sourceId,groupName,content,binding));
            return ValueTask.FromResult<IPluginRegistration>(binding);
        }
    }

    public async Task<IReadOnlyList<ToolSourceDisabledEntry>> ListDisabledSourcesAsync(
        string sourceId, CancellationToken cancellationToken=default)
    {
        RequireDeclaredSource(sourceId);
        using PluginOwnedOperation operation=new(generation,cancellationToken);
        ImmutableHashSet<ToolSourceSwitch> disabled=
            await switches.GetDisabledAsync(operation.Token).ConfigureAwait(false);
        // Fetches every disabled switch, keeps only those of this plugin and source, and sorts
        // ordinally by source key, then control key, then project id, so callers get a stable
        // order.
        return [.. disabled.Where(item=>item.PluginId==generation.PluginId && item.SourceId==sourceId)
            .OrderBy(item=>item.SourceKey,StringComparer.Ordinal)
            .ThenBy(item=>item.ControlKey,StringComparer.Ordinal).ThenBy(item=>item.ProjectId)
            .Select(item=>new ToolSourceDisabledEntry(item.SourceKey,item.ProjectId)
            {
                ControlKey=item.ControlKey
            })];
    }

    public async Task SetSourceEnabledAsync(string sourceId, string controlKey, Guid projectId,
        bool enabled, CancellationToken cancellationToken=default)
    {
        RequireDeclaredSource(sourceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(controlKey);
        // Guid.Empty is rejected so a switch always names a concrete project.
        if(projectId==Guid.Empty)
            throw new ArgumentException("A switch belongs to an actual project.",nameof(projectId));
        using PluginOwnedOperation operation=new(generation,cancellationToken);
        await switches.SetEnabledAsync(ToolSourceSwitch.ForControlKey(generation.PluginId,sourceId,
            controlKey,projectId),enabled,operation.Token).ConfigureAwait(false);
    }

    public async ValueTask<IPluginRegistration> SubscribeDisabledSourcesAsync(
        string sourceId, Func<ToolSourceDisabledChanged,CancellationToken,ValueTask> callback,
        CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        RequireDeclaredSource(sourceId);
        using PluginOwnedOperation operation=new(generation,cancellationToken);
        // The inner switch handler forwards only changes for this plugin and source, converted to
        // ToolSourceDisabledChanged with the control key copied; changes for other plugins or
        // sources complete at once without calling the callback, and ProjectId is passed as the
        // key selector.
        return await PluginSubscription<ToolSourceDisabledChanged>.SubscribeAsync(generation,
            "ToolSources.EnabledChanged","ToolSourceSwitches",async(wrapped,token)=>
                await switches.SubscribeAsync((change,inner)=>
                    change.Switch.PluginId==generation.PluginId && change.Switch.SourceId==sourceId
                        ? wrapped(new ToolSourceDisabledChanged(change.Switch.SourceKey,
                            change.Switch.ProjectId,change.Enabled)
                        {
                            ControlKey=change.Switch.ControlKey
                        },inner)
                        : ValueTask.CompletedTask,
                    token).ConfigureAwait(false),
            callback,operation.Token,change=>change.ProjectId).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks against the manifest declarations only, not against registered sources, so switches
    /// and help can be used for a declared source that has not been bound yet.
    /// </summary>
    private void RequireDeclaredSource(string sourceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        if(!sourceDeclarations.ContainsKey(sourceId))
            throw new ArgumentException("The tool source must be declared by this plugin's manifest.",
                nameof(sourceId));
    }

    private PluginToolSource RegisterSource(string sourceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        lock(sourceGate)
        {
            generation.ThrowIfFenced();
            if(!sourceDeclarations.TryGetValue(sourceId,out PluginToolSourceDeclaration? declaration))
                throw new ArgumentException("The tool source must be declared by this plugin's manifest.",
                    nameof(sourceId));
            // Construction happens inside the lock after the fence check, so a fenced generation
            // never creates a source.
            PluginToolSource source=new(declaration,generation,publication,schemas,logs,switches);
            // If registering the binding or adding to sources throws, the new source is retired
            // before rethrowing so it is not left half-bound.
            try
            {
                source.Bind(sourceBindings.Register(sourceId,source));
                sources.Add(sourceId,source);
                return source;
            }
            catch
            {
                source.Retire();
                throw;
            }
        }
    }

    /// <summary>
    /// Prepares both binding sets and sets prepared under the same lock as registration, then
    /// copies tools, source snapshots and help into immutable ordinal dictionaries.
    /// </summary>
    internal PluginToolRegistrations PreparePublication()
    {
        lock(sourceGate)
        {
            var tools=this.tools.PreparePublication();
            sourceBindings.PreparePublication();
            prepared=true;
            return new PluginToolRegistrations(
                tools.ToImmutableDictionary(pair=>pair.Key,pair=>new PublishedPluginTool(
                    new PluginToolIdentity(generation.PluginId,null,null,pair.Key),generation,
                    definitions[pair.Key],pair.Value,true,schemas),StringComparer.Ordinal),
                sources.ToImmutableDictionary(pair=>pair.Key,pair=>pair.Value.Snapshot(),
                    StringComparer.Ordinal),parameters,help.ToImmutableDictionary(
                    StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Compares definitions by record equality with both schemas blanked, then compares the schemas
    /// structurally with JsonElement.DeepEquals, since JsonElement fields are not compared by
    /// content in record equality.
    /// </summary>
    internal static bool SameDefinition(AgentToolDefinition left, AgentToolDefinition right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        // InputSchema is a non-nullable JsonElement, so it is blanked with default; OutputSchema
        // is nullable and set to null.
        AgentToolDefinition leftWithoutSchemas=left with { InputSchema=default, OutputSchema=null };
        AgentToolDefinition rightWithoutSchemas=right with { InputSchema=default, OutputSchema=null };
        return leftWithoutSchemas==rightWithoutSchemas
               && JsonElement.DeepEquals(left.InputSchema,right.InputSchema)
               && (left.OutputSchema is JsonElement leftOutput
                   ? right.OutputSchema is JsonElement rightOutput && JsonElement.DeepEquals(leftOutput,rightOutput)
                   : right.OutputSchema is null);
    }

    /// <summary>
    /// Checks id, description, input schema kind, effect and primary input first, then clones both
    /// schemas so the returned definition does not depend on the caller's JsonDocument, and
    /// validates the clones with the schema validator.
    /// </summary>
    internal static AgentToolDefinition CopyDefinition(AgentToolDefinition definition,
        IPluginToolSchemaValidator schemas)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentException.ThrowIfNullOrWhiteSpace(definition.Id,$"{nameof(definition)}.{nameof(definition.Id)}");
        ArgumentNullException.ThrowIfNull(definition.Description,
            $"{nameof(definition)}.{nameof(definition.Description)}");
        JsonElement input=definition.InputSchema;
        if(input.ValueKind!=JsonValueKind.Object)
            throw new ArgumentException("Tool input schema must be an object.",nameof(definition));
        // Enum.IsDefined rejects an effect cast from an unassigned number, which a plain cast
        // would accept.
        if(!Enum.IsDefined(definition.Effect))throw new ArgumentException("Unknown tool effect.",nameof(definition));
        PrimaryInputDeclaration? primaryInput=definition.PrimaryInput;
        if(primaryInput is not null && !PrimaryInputPointers.IsValid(primaryInput))
            throw new ArgumentException("A primary input declares a path or command at a valid JSON Pointer.",nameof(definition));
        AgentToolDefinition copied=definition with
        {
            InputSchema=input.Clone(),
            OutputSchema=definition.OutputSchema is { } output ? output.Clone() : null
        };
        schemas.Validate(copied.InputSchema);
        if(copied.OutputSchema is { } copiedOutput)schemas.Validate(copiedOutput);
        return copied;
    }

    /// <summary>
    /// Retires the source logs for the plugin and generation ids captured when it was created.
    /// </summary>
    private sealed class LogRetirement(ToolSourceLogs logs,string pluginId,Guid generationId):IDisposable
    {
        public void Dispose()=>logs.Retire(pluginId,generationId);
    }
}
