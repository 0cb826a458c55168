using System.Collections.Concurrent;

namespace Taldenix.Goals;

/// <summary>The person's unsaved goal edits, one per owner; a set or a clear of that owner's goal discards its draft.</summary>
internal sealed class GoalDrafts
{
    private readonly ConcurrentDictionary<Guid, string> drafts = new();

    internal void Discard(Guid owner) => drafts.TryRemove(owner, out _);
}
