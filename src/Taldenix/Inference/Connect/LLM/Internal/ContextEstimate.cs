/*
 * Holds an estimated token count with two flags that default to false.
 */
namespace Taldenix.Inference.Connect.LLM.Internal;

internal readonly record struct ContextEstimate(
    long Tokens, bool IncludesProviderReport = false, bool EntirelyReported = false);
