/*
 * Quota state: unknown, available or exhausted.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmQuotaState
{
    Unknown,
    Available,
    Exhausted
}
