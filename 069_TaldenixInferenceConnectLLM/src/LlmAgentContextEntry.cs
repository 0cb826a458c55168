using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// ChatMessageCount defaults to one message per entry.
/// </summary>
public sealed record LlmAgentContextEntry(
  string Kind,
  string Id,
  string PromptText,
  DateTimeOffset Timestamp,
  JsonElement? Content = null,
  string? Tag = null,
  string? DisplayContent = null,
  int ChatMessageCount = 1,
  LlmAgentContentDescriptor? ContentDescriptor = null,
  LlmToolDefinition? Definition = null
);
