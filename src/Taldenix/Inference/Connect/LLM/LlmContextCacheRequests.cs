/*
 * Kinds of context cache mutation, and reasons a cache is unavailable.
 */
using Taldenix.Inference.Common.LLM;
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmContextCacheMutation
{
    UpdateExpiry,
    Delete
}

public enum LlmContextCacheUnavailableReason
{
    Missing,
    Expired
}
