namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Identifies the host or provider mediation surface handling a native request.
/// </summary>
public enum LlmAgentRuntimePolicyKind
{
    /// <summary>
    /// Values are assigned implicitly from zero in declaration order, so inserting or reordering
    /// members changes the numeric value of every later member.
    /// </summary>
    PermissionPromptClass,
    ClientFilesystemRead,
    ClientFilesystemWrite,
    ClientTerminal,
    ToolCallMode,
    ToolAllowList,
    ToolDenyList,
    ConnectToolDefinition,
    ConnectSearchProvider,
    McpServerEndpoint,
    RuntimeRole,
    ReasoningEffort,
    /// <summary>
    /// Add new kinds at the end to keep existing numeric values stable.
    /// </summary>
    SessionConfigOption
}

/// <summary>Whether the runtime may not proceed without this requested policy.</summary>
public enum LlmAgentRuntimePolicyRequirement { Required, Optional }

/// <summary>
/// One observation, permission, tool presentation, locally executed tool,
/// or provider policy/configuration surface that the inference API has
/// chosen to mediate for the configured agent runtime.
/// </summary>
public sealed record LlmAgentHostRuntimePolicy(
    bool RequestClientFilesystemRead,
    bool RequestClientFilesystemWrite,
    bool RequestClientTerminal) : LlmAgentRuntimePolicy;

/// <summary>A provider-native runtime policy or configuration request, always optional.</summary>
public sealed record LlmAgentProviderRuntimePolicy(
    LlmAgentRuntimePolicyKind Kind,
    IReadOnlyList<string>? Allowed = null,
    string? Value = null) : LlmAgentRuntimePolicy;
