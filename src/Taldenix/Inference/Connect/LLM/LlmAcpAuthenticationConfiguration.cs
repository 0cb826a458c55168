/*
 * Sets the preferred ACP authentication method ids and the flow. Each factory turns a null id list
 * into an empty one.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAcpAuthenticationConfiguration(
  IReadOnlyList<string> PreferredMethodIds,
  LlmAcpAuthenticationFlow Flow = LlmAcpAuthenticationFlow.UseInitializeMethods
)
{
  public static LlmAcpAuthenticationConfiguration UseInitializeMethods(IReadOnlyList<string>? preferredMethodIds = null) =>
    new(preferredMethodIds ?? [], LlmAcpAuthenticationFlow.UseInitializeMethods);

  public static LlmAcpAuthenticationConfiguration RequireExplicitMethod(IReadOnlyList<string>? preferredMethodIds = null) =>
    new(preferredMethodIds ?? [], LlmAcpAuthenticationFlow.RequireExplicitMethod);

  public static LlmAcpAuthenticationConfiguration RequireMethod(string methodId)
  {
    // Null, empty or whitespace ids throw. A valid id becomes the only preferred method under the
    // explicit-method flow.
    ArgumentException.ThrowIfNullOrWhiteSpace(methodId);
    return new([methodId], LlmAcpAuthenticationFlow.RequireExplicitMethod);
  }
}
