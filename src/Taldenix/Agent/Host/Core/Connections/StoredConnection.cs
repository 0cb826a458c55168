using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>An LLM connection profile plus the local transport-agent behavior the host changes at runtime.</summary>
public sealed record StoredConnection
{
    /// <summary>Default number of tool-call workers allowed to await inference concurrently.</summary>
    public const int DefaultMaximumConcurrentWorkers = 4;

    /// <summary>Unique connection id.</summary>
    public required string Id { get; init; }

    /// <summary>Human-readable name.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Provider identifier this connection targets.</summary>
    public required string ProviderId { get; init; }

    /// <summary>Connection transport protocol.</summary>
    public required LlmTransport Transport { get; init; }

    /// <summary>Endpoint URI.</summary>
    public required string Endpoint { get; init; }

    /// <summary>Optional fixed capability overrides.</summary>
    public LlmCapabilityOverrides CapabilityOverrides { get; init; }

    /// <summary>Persisted per-model capability overrides, keyed by model id.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, LlmCapabilityOverrides>? ModelCapabilityOverrides { get; init; }

    /// <summary>Context limits learned from server errors, keyed by model id.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, long>? LearnedContextLimits { get; init; }

    /// <summary>When each learned context limit was captured, keyed by model id.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, DateTimeOffset>? LearnedContextLimitTimes { get; init; }

    /// <summary>Account/key usage snapshot.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Taldenix.Agent.Sdk.Inference.LlmAccountUsageSnapshot? RememberedAccountUsage { get; init; }

    /// <summary>Vertex AI deployment identity.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LlmVertexConfiguration? Vertex { get; init; }

    /// <summary>xAI-specific connection options.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public XaiConnectionOptions? Xai { get; init; }

    /// <summary>Azure OpenAI resource/deployment identity.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LlmAzureConfiguration? Azure { get; init; }

    /// <summary>ACP subprocess command and arguments.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LlmAcpConfiguration? Acp { get; init; }

    /// <summary>Copilot CLI account/config identity.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LlmCopilotConfiguration? Copilot { get; init; }

    /// <summary>OpenAI-compatible implementation-mode options for chat-completions transports.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LlmChatCompletionsConfiguration? ChatCompletions { get; init; }

    /// <summary>Self-contained record for the native Tensor backend.</summary>
    public TensorEngineRecord? TensorEngine { get; init; }

    /// <summary>Maximum number of tool-call workers allowed to await inference concurrently.</summary>
    public int MaximumConcurrentWorkers { get; init; } = DefaultMaximumConcurrentWorkers;

    /// <summary>Saved model id.</summary>
    public string? ModelId { get; init; }

    /// <summary>Configuration schema/version marker.</summary>
    public required string Version { get; init; }
}
