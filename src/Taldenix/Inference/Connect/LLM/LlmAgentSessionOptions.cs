/*
 * Init-only record that gathers the settings for starting one agent session. Only ModelId must be
 * set, list properties default to empty arrays rather than null, and CallerServices is skipped by
 * System.Text.Json.
 */
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// All settings needed to create one <see cref="ILlmAgentSession"/>.
/// These options are in-memory developer configuration and are never serialized into the portable session envelope.
/// </summary>
public sealed record LlmAgentSessionOptions
{
    public LlmAgentContext Context { get; init; }

    public string ThreadId { get; init; }

    public string SessionId { get; init; }

    public LlmAgentExecutionOptions ExecutionOptions { get; init; }

    public LlmAgentNativeRuntimeOptions Runtime { get; init; }

    public required string ModelId { get; init; }

    public string Instructions { get; init; }

    /// <summary>
    /// The empty-array default lets readers enumerate this list without a null check, unless a
    /// caller explicitly assigns null.
    /// </summary>
    public IReadOnlyList<LlmAgentClientToolDefinition> Tools { get; init; } = Array.Empty<LlmAgentClientToolDefinition>();

    [JsonIgnore]
    public LlmAgentCallerServices CallerServices { get; init; }

    public IReadOnlyList<LlmHostedTool> HostedTools { get; init; } = Array.Empty<LlmHostedTool>();

    /// <summary>
    /// Nullable, so leaving it unset stays distinguishable from any explicit count, including zero.
    /// </summary>
    public int? MaxHostedTurns { get; init; }

    public LlmAgentToolHandler ToolHandler { get; init; }

    public LlmAgentToolHandling ToolHandling { get; init; }

    public IReadOnlyList<string> SkillFolders { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> FallbackModelIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to 1024 * 1024 = 1,048,576 bytes (1 MiB).
    /// </summary>
    public long ResourceOutputRetentionBytes { get; init; } = 1024 * 1024;

    public LlmAgentSessionOptions()
    {
    }
}
