using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>A named log-health problem with a user-safe description.</summary>
public sealed record PluginLoadLogProblem(PluginLoadLogProblemKind Kind, string Description);

/// <summary>The durable startup recovery level and whether that attempt completed.</summary>
public sealed record PluginStartupProgress(
    Guid RunId,
    PluginStartupRecoveryLevel Level,
    bool Completed)
{
    /// <summary>When the startup attempt began, if known.</summary>
    public DateTimeOffset? StartedAt { get; init; }
}

/// <summary>An append-only load or outcome observation.</summary>
public sealed record PluginLoadRecord(
    CandidateKey Candidate,
    PluginLoadStatus Status,
    Guid RunId,
    Guid? GenerationId,
    DateTimeOffset Timestamp)
{
    /// <inheritdoc />
    public override string ToString() => $"{Candidate.PluginId} {Candidate.Version} {Status}";
}

/// <summary>Everything the host needs to choose a candidate or level.</summary>
public sealed record PluginLoadLogSnapshot(
    bool IsInitialized,
    ImmutableArray<PluginLoadRecord> Records,
    ImmutableHashSet<CandidateKey> BadCandidates,
    PluginLoadLogProblem? Problem,
    PluginStartupProgress? Startup,
    ImmutableArray<CandidateKey> LastSuccessfulCandidates)
{
    /// <summary>True when normal candidate selection is permitted.</summary>
    public bool CanLoad => IsInitialized && Problem is null;

    /// <summary>The next recovery level, raised and capped after an interrupted attempt.</summary>
    public PluginStartupRecoveryLevel NextStartupLevel => Startup is { Completed: false } notCompleted
        ? (PluginStartupRecoveryLevel)Math.Min((int)notCompleted.Level + 1, 3)
        : PluginStartupRecoveryLevel.Normal;
}

/// <summary>An active plugin load attempt owned by a <see cref="PluginJournal"/>.</summary>
public sealed class PluginLoadAttempt : IAsyncDisposable
{
    /// <summary>
    /// Every completion and release goes back through this journal, so an attempt is only
    /// meaningful together with the journal that created it.
    /// </summary>
    private readonly PluginJournal owner;

    /// <summary>
    /// Internal so that attempts are only created by the journal, which also writes the loading
    /// record passed here.
    /// </summary>
    internal PluginLoadAttempt(PluginJournal owner, PluginLoadRecord loading)
    {
        this.owner = owner;
        // The record is kept as given; completion and release identify the attempt through this
        // instance and its loading record.
        Loading = loading;
    }

    /// <summary>The loading record that started this attempt.</summary>
    public PluginLoadRecord Loading { get; }

    /// <summary>
    /// Settable only inside the assembly, so callers outside it cannot mark an attempt as succeeded
    /// on their own and must go through the owning journal.
    /// </summary>
    internal bool Succeeded { get; set; }

    /// <summary>Completes the attempt through the owning journal.</summary>
    /// <param name="cancellationToken">Cancels waiting for the journal write gate.</param>
    public Task CompleteAsync(CancellationToken cancellationToken = default) => owner.CompleteAsync(this, cancellationToken);

    /// <summary>Releases the attempt through the owning journal.</summary>
    public ValueTask DisposeAsync() => owner.ReleaseAsync(this);
}
