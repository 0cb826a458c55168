/*
 * Names the two ACP authentication flows a configuration can select.
 */
namespace Taldenix.Inference.Connect.LLM;

public enum LlmAcpAuthenticationFlow
{
  UseInitializeMethods,

  RequireExplicitMethod,
}
