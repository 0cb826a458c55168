using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// One plugin help document and its registration in their common publication.
/// </summary>
/// <param name="SourceId">The plugin that supplied the document.</param>
/// <param name="GroupName">The group addressed by the document.</param>
/// <param name="Content">The structured help content.</param>
/// <param name="Binding">The lifecycle binding for the document.</param>
internal sealed record PublishedToolHelp(
    string SourceId, string GroupName, WorkflowHelpContent Content,
    PluginBinding<WorkflowHelpContent> Binding)
{
    internal bool IsRegistered => Binding.IsRegistered;
}

/// <summary>
/// The publish-time identity of a plugin tool. Provider names are the tool identifiers.
/// </summary>
internal sealed record PluginToolIdentity(
    string PluginId, string SourceId, string SourceKey, string ToolId)
{
    /// <summary>
    /// Provider names and tool identifiers are the same string; code keyed by either reaches the
    /// same tool.
    /// </summary>
    internal string ProviderName => ToolId;
}

/// <summary>
/// An SDK tool published by one plugin generation. Callers acquire a lease on its handler
/// binding for each invocation; revocation withdraws the binding.
/// </summary>
internal sealed class PublishedPluginTool
{
    /// <summary>
    /// The publishing generation, the handler binding, and whether the tool may be invoked.
    /// </summary>
    private PluginGenerationLifetime generation;
    private PluginBinding<IAgentToolHandler> binding;
    private bool available;
    private readonly IPluginToolSchemaValidator schemas;

    public PublishedPluginTool(PluginToolIdentity identity, PluginGenerationLifetime generation,
        AgentToolDefinition definition, PluginBinding<IAgentToolHandler> binding,
        bool available, IPluginToolSchemaValidator schemas)
    {
        this.generation = generation;
        this.binding = binding;
        this.available = available;
        this.schemas = schemas;
        Identity = identity;
        // A fresh token per construction tells two publications of the same tool identifier apart.
        BindingToken = Guid.NewGuid(); Definition = definition;
        // Parameter names are read once from the input schema at publish time; the definition is
        // not re-read later.
        ParameterNames = ToolDeclarationRules.ParameterNames(definition.InputSchema);
    }

    internal bool IsRegistered => binding.IsRegistered;

    /// <summary>
    /// Publish-time provenance of the tool.
    /// </summary>
    internal PluginToolIdentity Identity { get; }

    /// <summary>
    /// The publishing generation's identifier, lifetime, and fence state.
    /// </summary>
    internal Guid GenerationId => generation.GenerationId;
    internal CancellationToken Lifetime => generation.Lifetime;
    internal bool IsFenced => generation.IsFenced;

    /// <summary>
    /// Binds one invocation's file access and process access to the publishing generation.
    /// </summary>
    internal AgentToolExecutionContext BindContext(AgentToolExecutionContext context)
        => context with
        {
            Files = PluginGenerationFileAccess.BindScope(context.Files, generation),
            Processes = new PluginInvocationProcesses(
                context.Processes, generation, context.OperationPolicy)
        };

    /// <summary>
    /// Records one tool event through the publishing generation.
    /// </summary>
    /// <param name="operation">The operation being recorded.</param>
    /// <param name="outcome">The outcome of the operation.</param>
    /// <param name="invocationId">Invocation identifier.</param>
    /// <param name="projectId">Requesting project identifier.</param>
    /// <param name="elapsed">Invocation duration.</param>
    /// <param name="error">Exception for failures.</param>
    internal void Record(string operation, string outcome, Guid invocationId,
        Guid projectId, double elapsed = 0, Exception error = null)
        => generation.Record(error == null ? Serilog.Events.LogEventLevel.Verbose : Serilog.Events.LogEventLevel.Error,
            Identity.ToolId, "Tools", operation, outcome, invocationId,
            elapsed, error, projectId);

    internal Guid BindingToken { get; }

    internal AgentToolDefinition Definition { get; }
    internal ImmutableArray<string> ParameterNames { get; }

    /// <summary>
    /// Validates the returned structured content when the plugin declared an output schema.
    /// The resulting message becomes an ordinary tool error.  Schema evaluation failure is
    /// likewise returned as a message.
    /// </summary>
    internal string ValidateResult(AgentToolResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // With no declared output schema every result passes, including one without structured
        // content.
        if (Definition.OutputSchema is not { } contract) return null;
        try
        {
            // An Undefined JsonElement counts as missing content, so a default element fails
            // before the validator sees it.
            if (result.StructuredContent is not { } content ||
                content.ValueKind == JsonValueKind.Undefined)
            { return "The tool declares an output schema but returned no structured content."; }
            // Validator exceptions are caught below and returned as text, so a bad schema becomes
            // a tool error instead of escaping the invocation.
            return schemas.Evaluate(contract, content)
                ? null : "The tool's structured content does not satisfy its declared output schema.";
        }
        catch (Exception ex) { return "Tool output-schema validation failed " + ExceptionLogText.Cause(ex); }
    }

    /// <summary>
    /// A tool published as unavailable never hands out a lease; callers get null and must not
    /// invoke the handler.
    /// </summary>
    internal PluginBinding<IAgentToolHandler>.Lease Acquire()
        => available ? binding.Acquire(PluginInvocationKind.Callback) : null;

    /// <summary>
    /// Withdrawal acts on the binding, so a tool revoked here stops leasing even while the
    /// available flag stays true.
    /// </summary>
    internal void Revoke() => binding.Withdraw();
}

internal sealed record PublishedPluginToolInstance(string SourceKey, ToolSourceScope Scope,
    ToolSourceState State, string Diagnostic, long Revision,
    ImmutableDictionary<string, PublishedPluginTool> Tools, bool ReachesSessionWorkers,
    bool Direct, ImmutableArray<ToolSourceAction> Actions, string DisplayName)
{
    internal string ControlKey { get; init; }
    internal ToolSourceStatus Status { get; init; }
}
