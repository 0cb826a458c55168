using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// xAI Multi-Agent request controls for server-owned tool execution.
/// </summary>
/// <remarks>Server-side tool results intentionally cross agent boundaries.</remarks>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record XaiMultiAgentControls(int? AgentCount = null) : LlmProviderControls;
