/*
 * Service tier choices, from automatic through economy and standard to fast.
 */
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmServiceTier
{
    Auto,
    Economy,
    Standard,
    Fast
}
