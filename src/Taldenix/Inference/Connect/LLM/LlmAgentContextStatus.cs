/*
 * Lists the three states an agent context can be in.
 */
using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmAgentContextStatus
{
  Open,

  Ambiguous,

  Completed,
}
