/*
 * Keeps consent decisions for a key and a fingerprint, with the fingerprint always normalized to a
 * "sha256:" form first. Each decision reads the whole file again and computes the answer, with no
 * cached copy. RecordAsync and RevokeAsync each run a read-modify-write of the entire document
 * under one gate and then call RescanAsync. ObserveAsync registers a ConsentObservation, giving it
 * the initial and current decisions and a Remove callback. The first observer lazily creates a
 * directory watcher, and the last observer to leave disposes it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Prompts;

/// <summary>
/// The persisted user decisions — trusted owners, approvals and declines recorded by answering a
/// consent question — as one JSON document. A missing file reads as no decision, never a grant.
///
/// Observations are kept fresh two ways: every write triggers a rescan, and watching the records'
/// directory catches out-of-band edits from outside the host. Answering a question resolves the same
/// question for every observer of that key.
/// </summary>
public sealed partial class ConsentRecords : IDisposable
{
    /// <summary>
    /// Null properties are omitted, so an entry without AllVersions or Fingerprints writes neither
    /// key.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    /// <summary>
    /// Serializes RecordAsync and RevokeAsync so two concurrent read-modify-write cycles cannot
    /// overwrite each other's change.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// ObserveAsync holds this while it reads the current decision and registers the observation.
    /// </summary>
    private readonly SemaphoreSlim rescanGate = new(1, 1);
    /// <summary>
    /// Guards observers, watcher and disposed together.
    /// </summary>
    private readonly object observersLock = new();
    private readonly HashSet<ConsentObservation> observers = [];
    private FileSystemWatcher? watcher;
    /// <summary>
    /// Is 0 or 1, and collapses a burst of watcher events into one pending background rescan.
    /// </summary>
    private int rescanRequested;
    private bool disposed;

    public ConsentRecords(string path)
    {
        Path = path ?? throw new ArgumentNullException(nameof(path));
    }

    public string Path { get; }

    public void Dispose()
    {
        ConsentObservation[] subscribers;
        lock (observersLock)
        {
            // A second Dispose does nothing, and setting disposed under the lock makes a
            // concurrent ObserveAsync throw instead of registering after the set is cleared.
            if (disposed) return;
            disposed = true;
            subscribers = observers.ToArray();
            observers.Clear();
            watcher?.Dispose();
            watcher = null;
        }

        // Observations are closed only after the lock is released.
        foreach (var observation in subscribers) observation.Close();
        gate.Dispose();
        rescanGate.Dispose();
    }

    public async Task<ConsentDecision> DecideAsync(
        ConsentKey key,
        string fingerprint,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        // A blank fingerprint throws before the file is read.
        var recorded = Recorded(fingerprint);
        return Decide(await ReadAsync(cancellationToken).ConfigureAwait(false), key, recorded);
    }

    public async Task<ConsentObservation> ObserveAsync(
        ConsentKey key,
        string fingerprint,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        var initial = Recorded(fingerprint);
        await rescanGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = Decide(await ReadAsync(cancellationToken).ConfigureAwait(false), key, initial);
            var observation = new ConsentObservation(key, initial, current, Remove);
            lock (observersLock)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                observers.Add(observation);
                // The watcher exists only while at least one observer is registered.
                watcher ??= Watch();
            }

            return observation;
        }
        finally
        {
            rescanGate.Release();
        }
    }

    public async Task RecordAsync(
        ConsentKey key,
        string fingerprint,
        ConsentChoice choice,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        var recorded = Recorded(fingerprint);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // For Decline, own is Declines and other is Approvals; Allow and AlwaysAllow use the
            // reverse.
            var (own, other) = choice is ConsentChoice.Decline
                ? (document.Declines, document.Approvals)
                : (document.Approvals, document.Declines);
            // Only the first matching entry in each list is touched. An entry whose fingerprint
            // list becomes empty stays in the file.
            var opposite = other.FirstOrDefault(entry => entry.Matches(key));
            opposite?.Fingerprints?.Remove(recorded);
            // A decline also clears an all-versions approval, which would otherwise still approve.
            if (choice is ConsentChoice.Decline && opposite is not null) opposite.AllVersions = null;
            var entry = own.FirstOrDefault(item => item.Matches(key));
            if (entry is null)
            {
                own.Add(entry = new Entry(key.Source, key.FeatureId, key.Subject, null, null));
            }

            // AlwaysAllow sets the flag and records no fingerprint. Declining fingerprint "abc"
            // records "sha256:abc" under Declines and clears both that fingerprint and AllVersions
            // on the matching approval.
            if (choice is ConsentChoice.AlwaysAllow) entry.AllVersions = true;
            else
            {
                entry.Fingerprints ??= [];
                if (!entry.Fingerprints.Contains(recorded, StringComparer.Ordinal)) entry.Fingerprints.Add(recorded);
            }

            // Needed because the file and its directory may not exist yet.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            await AtomicFile.WriteAsync(Path, JsonSerializer.Serialize(document, Options), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }

        // Runs after the gate is released, with no token, so a write that succeeded still
        // refreshes observers even if the caller has since cancelled.
        await RescanAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Only approvals are changed. Revoking one fingerprint also clears AllVersions, and the
    /// returned decision can still be Approved through a trusted owner or Declined.
    /// </summary>
    public async Task<ConsentDecision> RevokeAsync(
        ConsentKey key,
        string fingerprint,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        var recorded = Recorded(fingerprint);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            var entry = document.Approvals.FirstOrDefault(entry => entry.Matches(key));
            if (entry is not null
                && (entry.AllVersions == true || entry.Fingerprints?.Contains(recorded, StringComparer.Ordinal) == true))
            {
                entry.AllVersions = null;
                entry.Fingerprints?.Remove(recorded);
                // An entry left with no fingerprints is deleted from Approvals.
                if (entry.Fingerprints?.Count == 0) entry.Fingerprints = null;
                if (entry.Fingerprints is null) document.Approvals.Remove(entry);
                // Writes only when a matching approval was found, but the rescan below still runs
                // either way.
                await AtomicFile.WriteAsync(Path, JsonSerializer.Serialize(document, Options), cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            gate.Release();
        }

        await RescanAsync(CancellationToken.None).ConfigureAwait(false);
        return await DecideAsync(key, fingerprint, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Precedence is trusted owner, then approval, then decline, otherwise Ask.
    /// </summary>
    private static ConsentDecision Decide(Document document, ConsentKey key, string recorded)
    {
        if (document.TrustedOwners.Any(owner => Trusts(owner, key.Source)))
            return ConsentDecision.Approved;

        var entry = document.Approvals.FirstOrDefault(entry => entry.Matches(key));
        if (entry?.AllVersions is true || entry?.Fingerprints?.Contains(recorded, StringComparer.Ordinal) == true)
            return ConsentDecision.Approved;

        var declined = document.Declines.FirstOrDefault(entry => entry.Matches(key));
        return declined?.Fingerprints?.Contains(recorded, StringComparer.Ordinal) == true
            ? ConsentDecision.Declined
            : ConsentDecision.Ask;
    }

    /// <summary>
    /// An unknown observation is ignored. The watcher is disposed only when the last registered
    /// observer leaves.
    /// </summary>
    private void Remove(ConsentObservation observation)
    {
        lock (observersLock)
        {
            if (!observers.Remove(observation) || observers.Count > 0) return;
            watcher?.Dispose();
            watcher = null;
        }
    }

    /// <summary>
    /// Watches the directory instead of the file, so creation, deletion and renames of the records
    /// file are seen as well.
    /// </summary>
    private FileSystemWatcher Watch()
    {
        var directory = System.IO.Path.GetDirectoryName(Path)!;
        Directory.CreateDirectory(directory);
        var name = System.IO.Path.GetFileName(PathRules.Current.ResolveEntry(Path));
        var result = new FileSystemWatcher(directory)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
        };
        FileSystemEventHandler changed = (_, change) =>
        {
            // Matching either the new or the old name catches a rename onto the file as well as
            // one away from it.
            if (string.Equals(change.Name, name, StringComparison.Ordinal)
                || change is RenamedEventArgs renamed && string.Equals(renamed.OldName, name, StringComparison.Ordinal))
            {
                RequestRescan();
            }
        };
        result.Changed += changed;
        result.Created += changed;
        result.Deleted += changed;
        result.Renamed += (sender, change) => changed(sender, change);
        // A watcher error can mean events were lost, so it rescans anyway.
        result.Error += (_, _) => RequestRescan();
        result.EnableRaisingEvents = true;
        return result;
    }

    private void RequestRescan()
    {
        // The first caller sets the flag and schedules one task, and later callers return until
        // that task clears the flag.
        if (Interlocked.Exchange(ref rescanRequested, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // The flag is cleared before rescanning, so a change that arrives during the
                // rescan schedules another run instead of being dropped.
                Volatile.Write(ref rescanRequested, 0);
                await RescanAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Rescanning the consent records failed.");
            }
        });
    }

    private async Task<Document> ReadAsync(CancellationToken cancellationToken)
    {
        // A missing file reads as an empty version-1 document.
        if (!File.Exists(Path)) return new Document(1, [], [], []);
        await using var input = File.OpenRead(Path);
        var document = await JsonSerializer.DeserializeAsync<Document>(input, Options, cancellationToken)
            .ConfigureAwait(false);
        // Null JSON or any version other than 1 throws InvalidDataException, which reaches the
        // callers of DecideAsync, RecordAsync and RevokeAsync.
        return document?.Version != 1
            ? throw (document is null ? new InvalidDataException($"{Path} contains no consent document.") : new InvalidDataException($"{Path} has unsupported version {document.Version}."))
            : document;
    }

    private static bool Trusts(string owner, string source) =>
        owner.EndsWith("/*", StringComparison.Ordinal)
        && source.StartsWith(owner[..^1], StringComparison.OrdinalIgnoreCase);

    private static string Recorded(string fingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        // "abc" becomes "sha256:abc". The prefix check is case-sensitive, so "SHA256:abc" becomes
        // "sha256:SHA256:abc".
        return fingerprint.StartsWith("sha256:", StringComparison.Ordinal)
            ? fingerprint
            : "sha256:" + fingerprint;
    }

    /// <summary>
    /// The fixed property order keeps the written key order stable.
    /// </summary>
    private sealed record Document(
        [property: JsonPropertyOrder(0)]
        int Version,
        [property: JsonPropertyOrder(1)]
        List<string> TrustedOwners,
        [property: JsonPropertyOrder(2)]
        List<Entry> Approvals,
        [property: JsonPropertyOrder(3)]
        List<Entry> Declines);

    private sealed record Entry(
        [property: JsonPropertyOrder(0)]
        string Source,
        [property: JsonPropertyOrder(1)]
        string FeatureId,
        [property: JsonPropertyOrder(2)]
        string Subject,
        bool? AllVersions,
        List<string>? Fingerprints)
    {
        /// <summary>
        /// Redeclared as a settable property so RecordAsync and RevokeAsync can change entries in
        /// place.
        /// </summary>
        [JsonPropertyOrder(3)]
        public bool? AllVersions { get; set; } = AllVersions;

        [JsonPropertyOrder(4)]
        public List<string>? Fingerprints { get; set; } = Fingerprints;

        /// <summary>
        /// Source matches case-insensitively, while FeatureId and Subject must match exactly.
        /// </summary>
        public bool Matches(ConsentKey key) =>
            string.Equals(Source, key.Source, StringComparison.OrdinalIgnoreCase)
            && FeatureId == key.FeatureId
            && Subject == key.Subject;
    }
}
