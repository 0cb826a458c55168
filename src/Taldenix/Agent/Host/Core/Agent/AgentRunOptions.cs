/*
 * Holds the settings for one agent run: the connection, provider and model ids, the built-in tool
 * catalog and available tools, the permission mode and deny rules, model tuning, and limits on
 * iterations, runtime output and tool result size. It is a record with init-only properties, so it
 * is filled once through an object initializer. After that it changes only through `with`
 * expressions, which go through the private copy constructor below. The internal members carry
 * host-side state: plugin tool runs, the execution policy, the submission, tool history,
 * transcripts and session resources.
 */
using System.Diagnostics.CodeAnalysis;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Agent;

public sealed record AgentRunOptions
{
    internal PluginToolRun PluginTools { get; init; }

    /// <summary>
    /// Defaults to a read-only permission mode, a read-only command sandbox and an empty list, so a
    /// run that needs more access must set this explicitly.
    /// </summary>
    internal ExecutionPolicy Policy { get; init; } = new(PermissionMode.ReadOnly, CommandSandboxLevel.ReadOnly, false, []);

    public required CoreToolCatalog BuiltInTools { get; init; }

    public required IReadOnlyList<AvailableAgentTool> AvailableTools { get; init; }

    internal AgentSubmission Submission { get; init; } = new();

    internal ToolRunHistory? ToolHistory { get; init; }

    internal NativeTranscript? Transcript { get; init; }

    internal ILlmConversationTranscript? ConversationTranscript { get; init; }

    internal SessionResourceAccess? SessionResources { get; init; }

    public required Guid RunId { get; init; }

    public required string ConnectionId { get; init; }

    public required string ProviderId { get; init; }

    public required string ModelId { get; init; }

    public required AgentToolContext Context { get; init; }

    public string? Instructions { get; init; }

    public PermissionMode Mode { get; init; } = PermissionMode.Default;

    public IReadOnlyList<DenyRule> Rules { get; init; } = Array.Empty<DenyRule>();

    public LlmReasoningLevel? ReasoningLevel { get; init; }

    public LlmServiceTier? ServiceTier { get; init; }

    public IReadOnlyList<Taldenix.Inference.Common.LLM.LlmAttachment> Attachments { get; init; } =
        Array.Empty<Taldenix.Inference.Common.LLM.LlmAttachment>();

    /// <summary>
    /// When the initializer omits this, the cap is 200.
    /// </summary>
    public int MaxIterations { get; init; } = 200;

    public bool UseTools { get; init; } = true;

    public LlmAgentContextPolicy ContextPolicy { get; init; } = new();

    public bool AllowRuntimeBackgroundWork { get; init; }

    public LlmAgentRuntimePolicyKind RuntimePolicy { get; init; } = LlmAgentRuntimePolicyKind.HostControlled;

    /// <summary>
    /// The default is 1024 * 1024 = 1,048,576 bytes.
    /// </summary>
    public long RuntimeOutputRetentionBytes { get; init; } = 1024 * 1024;

    /// <summary>
    /// The default is 40,000 characters.
    /// </summary>
    public int ToolResultMaxChars { get; init; } = 40_000;

    public bool ManagedRuntime { get; init; }

    public string OpeningMessage { get; init; }

    public AgentRunOptions()
    {
    }

    /// <summary>
    /// `with` expressions use this copy constructor, and [SetsRequiredMembers] lets them compile
    /// without setting the required members again. A property added to the record also needs a line
    /// here; otherwise copies get its default value instead of the original's.
    /// </summary>
    [SetsRequiredMembers]
    private AgentRunOptions(AgentRunOptions original)
    {
        PluginTools = original.PluginTools;
        Policy = original.Policy;
        BuiltInTools = original.BuiltInTools;
        AvailableTools = original.AvailableTools;
        Submission = original.Submission;
        ToolHistory = original.ToolHistory;
        Transcript = original.Transcript;
        ConversationTranscript = original.ConversationTranscript;
        SessionResources = original.SessionResources;
        RunId = original.RunId;
        ConnectionId = original.ConnectionId;
        ProviderId = original.ProviderId;
        ModelId = original.ModelId;
        OpeningMessage = original.OpeningMessage;
        Context = original.Context;
        Instructions = original.Instructions;
        Mode = original.Mode;
        Rules = original.Rules;
        ReasoningLevel = original.ReasoningLevel;
        ServiceTier = original.ServiceTier;
        Attachments = original.Attachments;
        MaxIterations = original.MaxIterations;
        UseTools = original.UseTools;
        ContextPolicy = original.ContextPolicy;
        AllowRuntimeBackgroundWork = original.AllowRuntimeBackgroundWork;
        RuntimePolicy = original.RuntimePolicy;
        RuntimeOutputRetentionBytes = original.RuntimeOutputRetentionBytes;
        ToolResultMaxChars = original.ToolResultMaxChars;
        ManagedRuntime = original.ManagedRuntime;
    }
}
