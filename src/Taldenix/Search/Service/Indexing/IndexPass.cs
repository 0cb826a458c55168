/*
 * Tracks one indexing pass. Start marks it begun and takes a monotonic timestamp that Elapsed
 * measures from, and callers set the outcome counters.
 */
using System.Diagnostics;

namespace Taldenix.Search.Service.Indexing;

internal sealed class IndexPass
{
   private long startedAt;
   internal bool Started { get; private set; }
   internal int Indexed { get; set; }
   internal int Unavailable { get; set; }
   internal int Failed { get; set; }
   internal int Discarded { get; set; }

   internal void Start()
   {
      Started = true;
      startedAt = Stopwatch.GetTimestamp();
   }

   internal TimeSpan Elapsed => Stopwatch.GetElapsedTime(startedAt);
}
