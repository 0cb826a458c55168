/*
 * Picks the Chat Completions output limit field: MaxTokens or MaxCompletionTokens.
 */
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmChatCompletionsOutputLimitField
{
    MaxTokens,
    MaxCompletionTokens
}
