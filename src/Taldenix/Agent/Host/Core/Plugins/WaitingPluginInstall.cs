using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// Retained install authority, identified by its id and owned by the source that proposed it.
internal sealed record WaitingPluginInstall(
    Guid Id, ConversationCommandSource Source, CandidateKey Candidate, CandidateKey Running, string RoleId);

/// Nonexpiring, non-durable store holding one waiting install per plugin. Storing another proposal for
/// the same plugin replaces the earlier one; only the source that stored an entry can take it.
internal sealed class WaitingPluginInstalls {
    private readonly CancellationToken lifetime;
    private readonly object gate = new();
    private readonly Dictionary<Guid, WaitingPluginInstall> entries = [];

    internal WaitingPluginInstalls(Action<ImmutableArray<WaitingPluginInstall>> lost, CancellationToken lifetime)
    {
        ArgumentNullException.ThrowIfNull(lost);
        this.lifetime = lifetime;
        // On shutdown every waiting entry is drained under the lock and handed to lost once;
        // nothing is reported when the store is already empty.
        lifetime.Register(() =>
        {
            ImmutableArray<WaitingPluginInstall> values;
            lock (gate) { values = [.. entries.Values]; entries.Clear(); }
            if (!values.IsEmpty) lost(values);
        });
    }
    internal bool TryStore(WaitingPluginInstall entry, out WaitingPluginInstall? replaced)
    {
        lock (gate)
        {
            replaced = null;
            // Checked under the same lock the shutdown callback takes, so an entry stored after
            // shutdown began is refused rather than silently kept.
            if (lifetime.IsCancellationRequested) return false;
            // Replacement is by plugin id, not entry id, so at most one entry per plugin exists;
            // the displaced entry goes back to the caller.
            replaced = entries.Values.FirstOrDefault(
                item => item.Candidate.PluginId == entry.Candidate.PluginId);
            if (replaced is not null) entries.Remove(replaced.Id);
            entries[entry.Id] = entry;
            return true;
        }
    }
    internal WaitingPluginInstall? TryTake(Guid id, ConversationCommandSource source)
    {
        lock (gate)
        {
            // A matching id from another source returns null and leaves the entry in place for its
            // owner.
            return entries.TryGetValue(id, out var entry) && entry.Source == source
                && entries.Remove(id) ? entry : null;
        }
    }
}
