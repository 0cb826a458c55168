/*
 * Keeps the best-ranked search candidates up to a fixed capacity, ignoring repeated keys, and
 * returns them best first. Ranking orders by descending score and breaks ties by ordinal key. The
 * heap holds the kept candidates with the worst one at its top, so each new candidate is tested
 * against it and can replace it.
 */
namespace Taldenix.Search.Service.Search;

using System.Collections.Generic;
using Taldenix.Search.Contracts;

/// <summary>
/// ChunkId is zero-padded to 20 digits so that ordinal key comparison follows numeric order for
/// non-negative ids, e.g. 42 becomes 00000000000000000042.
/// </summary>
internal sealed record SearchCandidate(SearchHit Hit,long ChunkId,double Score)
{ internal string Key => $"{Hit.Reference.Kind}/{Hit.Reference.ItemId:D}/{ChunkId:D20}"; }

// A keyed bounded selection avoids retaining every matching candidate.
internal sealed class SearchCandidates(int capacity)
{
  internal static readonly IComparer<SearchCandidate> Ranking =Comparer<SearchCandidate>.Create((a,b)=>{
    int score=b.Score.CompareTo(a.Score);return score==0?string.CompareOrdinal(a.Key,b.Key):score;});
  private int bound=capacity;
  /// <summary>
  /// The comparer is reversed so that Peek and Dequeue return the worst-ranked kept candidate.
  /// </summary>
  private readonly PriorityQueue<SearchCandidate,SearchCandidate> heap=new(Comparer<SearchCandidate>.Create((a,b)=>Ranking.Compare(b,a)));
  private readonly HashSet<string> keys=new(StringComparer.Ordinal);
  internal void Add(SearchCandidate candidate)
  {
    if(keys.Contains(candidate.Key))return;
    // When the heap is full, a candidate that ranks equal to or below the current worst is
    // dropped. Otherwise the worst is evicted and its key is released.
    if(heap.Count==bound&&Ranking.Compare(candidate,heap.Peek())>=0)return;
    if(heap.Count==bound)keys.Remove(heap.Dequeue().Key);
    heap.Enqueue(candidate,candidate);keys.Add(candidate.Key);
  }
  internal SearchCandidate[] Ranked()=>heap.UnorderedItems.Select(static i=>i.Element).Order(Ranking).ToArray();
}
