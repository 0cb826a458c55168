using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Persist;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The durable plugin load log: each load attempt is written as Loading before the plugin's code
/// runs and as Success once it started, so a run that dies inside a plugin leaves that candidate
/// marked bad for the next start. The log also carries the startup attempt and its recovery level.
/// </summary>
public sealed class PluginJournal
{
    internal const string StoreName = "plugins";
    internal const string AssetName = "load-log.json";
    private const int FormatVersion = 1;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IPersist persist;
    private readonly PluginGenerationRegistry generations;
    private readonly SemaphoreSlim writes = new(1, 1);
    private PluginLoadLogSnapshot snapshot = new(false, [], [], null, null, []);

    public PluginJournal(IPersist persist, PluginGenerationRegistry generations)
    {
        this.persist = persist;
        this.generations = generations;
    }

    public PluginLoadLogSnapshot Snapshot => Volatile.Read(ref snapshot);

    /// <summary>
    /// Reads the log once per run and records this run's startup attempt. The snapshot returned is
    /// the one the previous run left, so its <see cref="PluginLoadLogSnapshot.NextStartupLevel"/>
    /// says how this start should recover.
    /// </summary>
    public async Task<PluginLoadLogSnapshot> InitializeAsync(CancellationToken cancellationToken = default)
    {
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Snapshot.IsInitialized) return Snapshot;
            PluginLoadLogSnapshot previous = await ReadAsync(cancellationToken).ConfigureAwait(false);
            if (previous.Problem is not null)
            {
                Volatile.Write(ref snapshot, previous);
                return previous;
            }
            var startup = new PluginStartupProgress(generations.RunId, previous.NextStartupLevel, false) { StartedAt = DateTimeOffset.UtcNow };
            await WriteAsync(previous with { Startup = startup }, cancellationToken).ConfigureAwait(false);
            return previous;
        }
        finally { writes.Release(); }
    }

    /// <summary>Writes the Loading record of one attempt, or returns null when the log cannot be trusted.</summary>
    public async Task<PluginLoadAttempt?> BeginLoadAsync(CandidateKey candidate, Guid runId, Guid generationId, bool retry,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PluginLoadLogSnapshot current = Snapshot;
            // A candidate that already failed stays out unless the user asked to retry it.
            if (!current.CanLoad || !retry && current.BadCandidates.Contains(candidate)) return null;
            var loading = new PluginLoadRecord(candidate, PluginLoadStatus.Loading, runId, generationId, DateTimeOffset.UtcNow);
            await WriteAsync(current with { Records = current.Records.Add(loading), BadCandidates = current.BadCandidates.Remove(candidate) },
                cancellationToken).ConfigureAwait(false);
            return new PluginLoadAttempt(this, loading);
        }
        finally { writes.Release(); }
    }

    internal async Task CompleteAsync(PluginLoadAttempt attempt, CancellationToken cancellationToken = default)
    {
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (attempt.Succeeded) return;
            PluginLoadLogSnapshot current = Snapshot;
            PluginLoadRecord loading = attempt.Loading;
            ImmutableArray<PluginLoadRecord> records = current.Records.Add(loading with { Status = PluginLoadStatus.Success, Timestamp = DateTimeOffset.UtcNow });
            ImmutableArray<CandidateKey> successful = current.LastSuccessfulCandidates.RemoveAll(key => key.PluginId == loading.Candidate.PluginId).Add(loading.Candidate);
            // The start is complete once no attempt of this run is left loading.
            PluginStartupProgress? startup = current.Startup is { } progress && progress.RunId == loading.RunId && !Pending(records, loading.RunId).Any()
                ? progress with { Completed = true } : current.Startup;
            await WriteAsync(current with { Records = records, LastSuccessfulCandidates = successful, Startup = startup }, cancellationToken).ConfigureAwait(false);
            attempt.Succeeded = true;
        }
        finally { writes.Release(); }
    }

    /// <summary>An attempt released before it completed counts as a failed load of its candidate.</summary>
    internal async ValueTask ReleaseAsync(PluginLoadAttempt attempt)
    {
        if (attempt.Succeeded) return;
        await QuarantineAsync(attempt.Loading.Candidate, attempt.Loading.RunId, attempt.Loading.GenerationId).ConfigureAwait(false);
    }

    /// <summary>Marks a candidate bad, so the next starts skip it until a retry.</summary>
    public async Task QuarantineAsync(CandidateKey candidate, Guid runId, Guid? generationId, CancellationToken cancellationToken = default)
    {
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PluginLoadLogSnapshot current = Snapshot;
            await WriteAsync(current with
            {
                Records = current.Records.Add(new PluginLoadRecord(candidate, PluginLoadStatus.Quarantined, runId, generationId, DateTimeOffset.UtcNow)),
                BadCandidates = current.BadCandidates.Add(candidate),
                LastSuccessfulCandidates = current.LastSuccessfulCandidates.Remove(candidate),
            }, cancellationToken).ConfigureAwait(false);
        }
        finally { writes.Release(); }
    }

    /// <summary>Empties the log, so every candidate may load again and startup begins at Normal.</summary>
    internal async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await WriteAsync(new(true, [], [], null, null, []), cancellationToken).ConfigureAwait(false); }
        finally { writes.Release(); }
    }

    /// <summary>Lets a candidate marked bad load again.</summary>
    internal async Task ReleaseCandidateAsync(CandidateKey candidate, CancellationToken cancellationToken = default)
    {
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PluginLoadLogSnapshot current = Snapshot;
            if (current.BadCandidates.Contains(candidate))
                await WriteAsync(current with { BadCandidates = current.BadCandidates.Remove(candidate) }, cancellationToken).ConfigureAwait(false);
        }
        finally { writes.Release(); }
    }

    /// <summary>Marks this run's startup complete with the set that is running.</summary>
    internal async Task CompleteStartupAsync(Guid runId, ImmutableArray<CandidateKey> running, CancellationToken cancellationToken = default)
    {
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PluginLoadLogSnapshot current = Snapshot;
            if (current.Startup is not { } startup || startup.RunId != runId) return;
            await WriteAsync(current with { Startup = startup with { Completed = true }, LastSuccessfulCandidates = running },
                cancellationToken).ConfigureAwait(false);
        }
        finally { writes.Release(); }
    }

    private static IEnumerable<PluginLoadRecord> Pending(ImmutableArray<PluginLoadRecord> records, Guid runId)
        => records.Where(record => record.RunId == runId && record.Status == PluginLoadStatus.Loading
            && !records.Any(later => later.RunId == runId && later.GenerationId == record.GenerationId && later.Status != PluginLoadStatus.Loading));

    private async Task<PluginLoadLogSnapshot> ReadAsync(CancellationToken cancellationToken)
    {
        string? text;
        try { text = await persist.ReadStringAsync(StoreName, AssetName, cancellationToken).ConfigureAwait(false); }
        catch (IOException) { return Snapshot with { IsInitialized = true, Problem = new(PluginLoadLogProblemKind.ReadFailure, "The plugin load log could not be read.") }; }
        if (text is null) return new(true, [], [], null, null, []);
        LoadLog? log;
        try { log = JsonSerializer.Deserialize<LoadLog>(text, Json); }
        catch (JsonException) { log = null; }
        if (log is null || log.Records is null)
            return new(true, [], [], new(PluginLoadLogProblemKind.Malformed, "The plugin load log is malformed."), null, []);
        if (log.Version != FormatVersion)
            return new(true, [], [], new(PluginLoadLogProblemKind.UnsupportedFormat, $"The plugin load log has format {log.Version}."), null, []);
        ImmutableArray<PluginLoadRecord> records = [.. log.Records];
        // A Loading record of an earlier run that never finished names the candidate that ended that run.
        IEnumerable<CandidateKey> interrupted = records.Select(record => record.RunId).Distinct()
            .Where(run => run != generations.RunId).SelectMany(run => Pending(records, run)).Select(record => record.Candidate);
        return new(true, records, [.. (log.BadCandidates ?? []).Concat(interrupted)], null, log.Startup, [.. log.LastSuccessfulCandidates ?? []]);
    }

    private async Task WriteAsync(PluginLoadLogSnapshot next, CancellationToken cancellationToken)
    {
        var log = new LoadLog(FormatVersion, [.. next.Records], [.. next.BadCandidates], next.Startup, [.. next.LastSuccessfulCandidates]);
        await persist.SaveStringAsync(StoreName, AssetName, JsonSerializer.Serialize(log, Json), cancellationToken).ConfigureAwait(false);
        Volatile.Write(ref snapshot, next with { IsInitialized = true });
    }

    private sealed record LoadLog(int Version, PluginLoadRecord[]? Records, CandidateKey[]? BadCandidates,
        PluginStartupProgress? Startup, CandidateKey[]? LastSuccessfulCandidates);
}
