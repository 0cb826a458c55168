using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// One message of an agent context, with the turn that produced it.
/// </summary>
public sealed record LlmAgentContextEntry(string Id, string TurnId, LlmChatMessage Message);
