/*
 * Enumerations for Azure connection settings: how to authenticate, which API mode, which cloud and
 * which token audience to use.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmAzureAuthenticationMode
{
    ApiKey,
    Entra
}

public enum LlmAzureApiMode
{
    V1,
    Versioned
}

public enum LlmAzureCloud
{
    Public,
    Government,
    China
}

public enum LlmAzureTokenAudience
{
    Foundry,
    CognitiveServices
}
