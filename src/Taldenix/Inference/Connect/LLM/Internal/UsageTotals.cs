/*
 * Adds two usage records field by field; a field that is missing or overflowing, or a negative
 * count, becomes null in the sum. The first record passes through unchanged, and after that a null
 * record on either side nulls the whole total.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class UsageTotals
{
   public static LlmUsage? Add(
      LlmUsage? total,
      LlmUsage? usage,
      bool first)
   {
      if (!first && (total is null || usage is null))
         return null;

      // With first set, total is ignored and usage is returned unchanged, even when null.
      return first
         ? usage
         : new LlmUsage(
            Sum(total!.InputTokens, usage!.InputTokens),
            Sum(total.OutputTokens, usage.OutputTokens),
            Sum(total.TotalTokens, usage.TotalTokens))
         {
            CachedInputTokens = Sum(
               total.CachedInputTokens, usage.CachedInputTokens),
            CacheWriteInputTokens = Sum(
               total.CacheWriteInputTokens, usage.CacheWriteInputTokens),
            ReasoningOutputTokens = Sum(
               total.ReasoningOutputTokens, usage.ReasoningOutputTokens),
            ProviderReportedCostUsd = Sum(
               total.ProviderReportedCostUsd, usage.ProviderReportedCostUsd),
            HostedToolCalls = Sum(
               total.HostedToolCalls, usage.HostedToolCalls),
            HostedToolCallCount = Sum(
               total.HostedToolCallCount, usage.HostedToolCallCount),
            HostedSourcesUsed = Sum(
               total.HostedSourcesUsed, usage.HostedSourcesUsed)
         };
   }

   /// <summary>
   /// Gives null for a missing or negative side or a sum past int.MaxValue: 2,000,000,000 plus
   /// 200,000,000 gives null, and so does 5 plus -1.
   /// </summary>
   private static int? Sum(
      int? left,
      int? right) =>
      left is >= 0 && right is >= 0
      && (long)left + right <= int.MaxValue
         ? left + right
         : null;

   private static decimal? Sum(
      decimal? left,
      decimal? right)
   {
      if (left is null || right is null)
         return null;

      // Decimal addition throws on overflow instead of wrapping, so the catch turns that case into
      // an unknown cost.
      try
      {
         return left + right;
      }
      catch (OverflowException)
      {
         return null;
      }
   }

   private static Dictionary<LlmHostedToolKind, int>? Sum(
      IReadOnlyDictionary<LlmHostedToolKind, int>? left,
      IReadOnlyDictionary<LlmHostedToolKind, int>? right)
   {
      if (left is null || right is null)
         return null;

      // Example: {A: 2, B: 1} with {A: 3, C: 4} gives {A: 5, B: 1, C: 4}.
      var totals = new Dictionary<LlmHostedToolKind, int>();

      foreach (var (kind, count) in left)
      {
         // A kind in just one side keeps its own count; a kind whose sum overflows is dropped.
         if (Sum(count, right.TryGetValue(kind, out var other) ? other : 0) is { } total)
         {
            totals.Add(kind, total);
         }
      }

      foreach (var (kind, count) in right)
      {
         // Kinds present on both sides were summed in the first loop; adding 0 here still drops a
         // negative count.
         if (!left.ContainsKey(kind) && Sum(count, 0) is { } total)
         {
            totals.Add(kind, total);
         }
      }

      return totals;
   }
}
