/*
 * xAI service tiers: default or priority.
 */
using Taldenix.Inference.Common.Setup;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Inference.Connect.LLM;

public enum XaiServiceTier
{
    Default,
    Priority
}
