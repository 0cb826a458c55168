/*
 * Pairs an idle time span with a provider code string.
 */
namespace Taldenix.Inference.Connect.LLM.Providers;

internal readonly record struct ResponsesStreamIdle(TimeSpan After, string ProviderCode);
