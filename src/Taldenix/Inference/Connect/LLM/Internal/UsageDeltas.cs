/*
 * Emits a usage event only when the cumulative usage differs from the last one emitted. The
 * comparison covers every counter, the cost and the per-kind hosted counts; when disabled it emits
 * nothing.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal sealed class UsageDeltas(
   bool enabled)
{
   private LlmUsage? _previous;

   public LlmUsageDeltaEvent? Next(
      LlmUsage cumulative)
   {
      if (!enabled || cumulative is null || Same(cumulative, _previous))
         return null;

      _previous = cumulative;
      // The event carries the cumulative figures, not a difference from the previous ones.
      return new LlmUsageDeltaEvent(cumulative);
   }

   /// <summary>
   /// Two hosted-call maps match when both are null, or when both have the same count and every
   /// current key maps to the same value in the previous map.
   /// </summary>
   private static bool Same(
      LlmUsage current,
      LlmUsage? previous) =>
      previous is not null
      && current.InputTokens == previous.InputTokens
      && current.OutputTokens == previous.OutputTokens
      && current.TotalTokens == previous.TotalTokens
      && current.CachedInputTokens == previous.CachedInputTokens
      && current.CacheWriteInputTokens == previous.CacheWriteInputTokens
      && current.ReasoningOutputTokens == previous.ReasoningOutputTokens
      && current.ProviderReportedCostUsd == previous.ProviderReportedCostUsd
      && current.HostedToolCallCount == previous.HostedToolCallCount
      && current.HostedSourcesUsed == previous.HostedSourcesUsed
      && (current.HostedToolCalls is null
         ? previous.HostedToolCalls is null
         : previous.HostedToolCalls is not null
         && current.HostedToolCalls.Count == previous.HostedToolCalls.Count
         && current.HostedToolCalls.All(
            pair => previous.HostedToolCalls.TryGetValue(
               pair.Key, out var count) && pair.Value == count));
}
