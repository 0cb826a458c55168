/*
 * Enumerates the transports a connection can use.
 */
using Taldenix.Inference.Common.Setup;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmTransport
{
    OpenAiResponses,
    OpenAiCompatibleChat,
    AnthropicMessages,
    OpenAiCodex,
    AwsBedrockConverse,
    /// <summary>
    /// The explicit 6 leaves 5 unassigned, and later members count on from it, so
    /// AgentClientProtocol is 17; inserting or reordering members changes these numbers.
    /// </summary>
    GoogleAntigravityCli = 6,
    AnthropicClaudeCli,
    AwsBedrockAgentCore,
    SelfHost,
    AppleFoundationModels,
    GoogleVertexAi,
    GoogleGeminiApi,
    XaiResponses,
    AzureOpenAiResponses,
    AzureOpenAiChat,
    GitHubCopilot,
    AgentClientProtocol
}
