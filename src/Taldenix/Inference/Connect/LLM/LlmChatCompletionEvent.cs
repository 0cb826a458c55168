/*
 * Carries one completed LlmChatResult as an LlmStreamEvent.
 */
using Taldenix.Inference.Common.LLM;
using Microsoft.Extensions.Options;

namespace Taldenix.Inference.Connect.LLM;

internal sealed record LlmChatCompletionEvent(LlmChatResult Result) : LlmStreamEvent;
