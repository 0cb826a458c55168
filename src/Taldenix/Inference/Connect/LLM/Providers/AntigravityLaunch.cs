/*
 * Launch settings for an agent session: the model, an optional reasoning effort and optional
 * schema JSON.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed record AntigravityLaunch(string ModelId, LlmReasoningLevel? Effort, string? SchemaJson);
