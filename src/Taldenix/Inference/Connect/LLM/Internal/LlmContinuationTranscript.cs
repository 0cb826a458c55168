/*
 * Wraps a continuation transcript digest and compares it with an agent context. HasFragments
 * succeeds only when a digest is present, its entry count equals the context's comparable entries,
 * and its fragments match those that ContinuationTranscriptCodec returns for that context.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal readonly struct LlmContinuationTranscriptDigest
{
  private readonly ContinuationTranscriptDigest digest;

  LlmContinuationTranscriptDigest(ContinuationTranscriptDigest digest) =>
    this.digest = digest;

  public int EntryCount => this.digest.EntryCount;

  public IReadOnlyList<string> Fragments => this.digest.Fragments;

  /// <summary>
  /// The reference check skips the walk when both sides are the same list; otherwise the strings
  /// are compared in order.
  /// </summary>
  public bool HasSameFragments(IReadOnlyList<string> otherFragments) =>
    ReferenceEquals(this.Fragments, otherFragments)
    || this.Fragments.SequenceEqual(otherFragments);

  /// <summary>
  /// A null provider list matches only an empty fragment list.
  /// </summary>
  public bool HasSameSupportedFragments(IReadOnlyList<string>? providerFragments)
  {
    return providerFragments is null
      ? this.Fragments.Count == 0
      : this.Fragments.SequenceEqual(providerFragments);
  }
}

internal static class LlmAgentContextTranscriptComparison
{
  internal static bool HasFragments(
    LlmAgentContext? context,
    LlmContinuationTranscriptDigest? transcript
  )
  {
    return transcript is { } content
      && CountComparableEntries(context) == content.EntryCount
      && content.HasSameFragments(ContinuationTranscriptCodec.Fragments(context));
  }

  internal static int CountComparableEntries(LlmAgentContext? context)
  {
    int count = 0;
    if (context?.SystemMessage?.PromptText.Length > 0)
    {
      count++;
    }

    // A non-empty system prompt counts as one entry, plus one for each item: a prompt "hi" with 3
    // items gives 4. A null context gives 0, and overflow throws.
    return context?.Items.Count is { } itemCount
      ? checked(count + itemCount)
      : count;
  }
}
