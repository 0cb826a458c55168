#nullable enable

using System;
using System.Linq;
using System.Runtime.Loader;
using Serilog;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Identifies a plugin loading that can be told apart from every reload of itself.</summary>
public sealed record PluginWorkOwner(Taldenix.Agent.Plugin.CandidateKey Candidate, Guid GenerationId)
{
    public string PluginId => Candidate.PluginId;

    public string Version => Candidate.Version;

    public override string ToString() => $"{PluginId} {Version} (generation {GenerationId})";
}

/// <summary>
/// Ties a unit of work to the plugin loading whose code it stands on, and records that loading failed when
/// that code hangs the one thread the whole host shares.
/// </summary>
public sealed class PluginWorkAttribution
{
    private readonly PluginGenerationRegistry generations;
    private readonly PluginJournal journal;

    public PluginWorkAttribution(PluginGenerationRegistry generations, PluginJournal journal)
    {
        this.generations = generations;
        this.journal = journal;
    }

    /// <summary>
    /// The loading whose code <paramref name="type"/> comes from, or <c>null</c> when it comes from none this
    /// host loaded.
    /// </summary>
    public PluginWorkOwner? Attribute(Type? type)
    {
        // Only collectible contexts other than the default can hold a plugin loading, so framework
        // and host types, and any non-collectible context, yield no owner.
        if (type is null || AssemblyLoadContext.GetLoadContext(type.Assembly) is not { } context ||
            ReferenceEquals(context, AssemblyLoadContext.Default) || !context.IsCollectible)
        {
            return null;
        }

        foreach (var record in generations.Capture())
        {
            // Matched by context identity rather than plugin id, so a reload of the same version
            // in a fresh context gets its own generation.
            if (ReferenceEquals(record.LoadContext, context))
            {
                return new PluginWorkOwner(record.Candidate, record.Lifetime.GenerationId);
            }
        }

        return null;
    }

    /// <summary>
    /// Records the loading that <paramref name="owner"/> names as failed. Returns whether there was a
    /// successful load of that generation to end.
    /// </summary>
    /// <remarks>
    /// Uses the journal's most recent successful load of that generation; without one, nothing is recorded.
    /// </remarks>
    public async Task<bool> RecordHangAsync(PluginWorkOwner owner, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // LastOrDefault takes the most recent successful load of this generation when the journal
        // holds several; failed attempts never count.
        if (journal.Snapshot.Records.LastOrDefault(record =>
                record.Status == PluginLoadStatus.Success && record.GenerationId == owner.GenerationId) is not { } load)
        {
            Log.Warning("The plugin load log has no load record for {PluginId} generation {GenerationId}; its hang is not recorded",
                owner.PluginId, owner.GenerationId);
            return false;
        }

        // The candidate and run id come from the journal record, not from the owner, so the
        // failure lands on the recorded run.
        await journal.QuarantineAsync(load.Candidate, load.RunId, owner.GenerationId, cancellationToken)
            .ConfigureAwait(false);
        Log.Error("Plugin {PluginId} {PluginVersion} generation {GenerationId} is recorded as failed because " +
                  "the UI thread hung in its code", owner.PluginId, owner.Version, owner.GenerationId);
        return true;
    }
}
