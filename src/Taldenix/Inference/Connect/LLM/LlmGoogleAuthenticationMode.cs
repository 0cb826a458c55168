/*
 * Google authentication choices: application default credentials, a service account or an API key.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmGoogleAuthenticationMode
{
    ApplicationDefault,
    ServiceAccount,
    ApiKey
}
