using System.Collections.Immutable;
using System.Text;
using Taldenix.Agent.Sdk;
using Serilog;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The engine-owned live buffer of tool-source log lines.</summary>
/// <remarks>Lines are kept in-process, never persisted. A full ring drops its oldest
/// line, and the view says how many were missed. Writes are serialised on one gate.
/// Memory is bounded at two levels: per key, then per plugin, so a multi-group plugin
/// cannot multiply it. The application log gets at most one summary per source key
/// per second.</remarks>
public sealed class ToolSourceLogs
{
    // A channel must be non-blank and at most this long.
    public const int MaxChannelLength = 32;

    /// <summary>
    /// Longer text is cut at a character boundary and marked Truncated. It is not rejected.
    /// </summary>
    public const int MaxTextBytes = 8192;

    /// <summary>An append with more entries than this is rejected as a whole.</summary>
    public const int MaxEntriesPerAppend = 256;

    /// <summary>
    /// One source key holds at most this many bytes of text and channel. Beyond it the oldest lines
    /// are dropped.
    /// </summary>
    public const long MaxBytesPerKey = 1024L * 1024L;

    /// <summary>
    /// Sum over all keys of one plugin. Beyond it the plugin's oldest line across its keys is
    /// dropped.
    /// </summary>
    public const long MaxBytesPerPlugin = 16L * 1024 * 1024;

    /// <summary>
    /// Readers are woken at most once per interval, however many lines arrive in between.
    /// </summary>
    internal static readonly TimeSpan NoticeInterval = TimeSpan.FromMilliseconds(250);

    private readonly Lock gate = new();
    private readonly Dictionary<LogKey, Ring> rings = [];
    private readonly Dictionary<string, long> pluginBytes = new(StringComparer.Ordinal);
    private readonly Dictionary<LogKey, FileWindow> windows = [];
    private readonly HashSet<LogKey> noticed = [];
    private readonly ILogger logger;
    private readonly TimeProvider time;
    private readonly ChangeFeed<LogKey> lines = new("Lines.Changed", "ToolSourceLogs", Log.Logger);
    private bool noticePending;
    private long appendOrder;

    public ToolSourceLogs() : this(null, TimeProvider.System)
    {
    }

    internal ToolSourceLogs(ILogger? logger, TimeProvider time)
    {
        this.logger = logger;
        this.time = time;
    }

    /// <summary>Notifies when a source key gains its first lines or loses its last.</summary>
    public IChangeNotifier Keys { get; } = new KeyNotifier();

    /// <summary>Notifies when one source key's lines change.</summary>
    public IChangeNotifier LinesOf(string pluginId, string sourceId, string sourceKey)
        => new KeyLines(lines, new LogKey(pluginId, sourceId, sourceKey));

    /// <summary>Reads the lines after a sequence number, oldest first —
    /// <see cref="ToolSourceLogPage"/> has the contract.</summary>
    public ToolSourceLogPage Read(string pluginId, string sourceId, string sourceKey, long afterSequence)
    {
        lock (gate)
        {
            if (!rings.TryGetValue(new LogKey(pluginId, sourceId, sourceKey), out var ring))
            {
                // An unknown key reads the same as a key with no lines. It is not an error.
                return ToolSourceLogPage.Empty;
            }
            // Sequence numbers in a ring only grow, so filtering on afterSequence keeps the
            // oldest-first order. A reader passes the NextSequence from its last page to get only
            // new lines.
            var log = ring.Lines.Where(held => held.Line.Sequence > afterSequence).Select(held => held.Line);
            return new ToolSourceLogPage(log.ToArray().ToImmutableArray(), ring.NextSequence, ring.EvictedBefore);
        }
    }

    /// <summary>The source keys a plugin's source currently holds lines for.</summary>
    public ImmutableArray<string> KeysOf(string pluginId, string sourceId)
    {
        lock (gate)
        {
            return rings.Keys.Where(key => key.PluginId == pluginId && key.SourceId == sourceId)
                .Select(key => key.SourceKey).Order(StringComparer.Ordinal).ToArray().ToImmutableArray();
        }
    }

    /// <summary>Appends a batch of lines for a source key of one plugin generation.</summary>
    internal void Append(string pluginId, Guid generationId, string sourceId,
        string sourceKey, IReadOnlyList<ToolSourceLogEntry> entries)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceKey);
        ArgumentNullException.ThrowIfNull(entries);
        if (entries.Count > MaxEntriesPerAppend)
        {
            throw new ArgumentException($"An append holds at most {MaxEntriesPerAppend} lines.", nameof(entries));
        }
        // Validate and bound the whole batch before taking the gate or writing anything
        // — a throw must not leave the memory ring half-appended or the file half
        // counted.
        var accepted = entries.Select(Bound).ToArray();
        // Only an empty input gives an empty batch here, because Bound either returns an entry or
        // throws.
        if (accepted.Length == 0)
        {
            // An empty batch writes nothing and notifies nobody.
            return;
        }

        var key = new LogKey(pluginId, sourceId, sourceKey);
        var writes = new List<WindowCount>();
        bool sourceAppeared;
        lock (gate)
        {
            // Windows are counted before the ring is written, but under the same gate, so window
            // counts and ring contents always change together.
            CountLines(key, accepted, writes);
            // sourceAppeared is decided before the ring is created, so key subscribers are woken
            // only when a key gets its first lines.
            sourceAppeared = !rings.TryGetValue(key, out var ring);
            ring ??= rings[key] = new Ring();
            long added = 0;
            foreach (var entry in accepted)
            {
                // The channel bytes count toward the limits as well as the text, because both are
                // held for each line.
                var bytes = Encoding.UTF8.GetByteCount(entry.Text) + Encoding.UTF8.GetByteCount(entry.Channel);
                ring.Lines.AddLast(new HeldLine(new ToolSourceLogLine(ring.NextSequence++, entry), generationId,
                    ++appendOrder, bytes));
                ring.Bytes += bytes;
                added += bytes;
            }
            pluginBytes[pluginId] = pluginBytes.GetValueOrDefault(pluginId) + added;
            // The per-key limit is enforced first, so the plugin loop below only has to cover what
            // several keys hold together. Example: three keys of 1 MiB each count 3 MiB toward the
            // 16 MiB plugin limit.
            while (ring.Bytes > MaxBytesPerKey)
            {
                DropOldest(pluginId, ring);
            }
            while (pluginBytes[pluginId] > MaxBytesPerPlugin)
            {
                // Take from the plugin's least recently written source key with lines.
                var oldest = rings.Where(pair => pair.Key.PluginId == pluginId &&
                    pair.Value.Lines.Count > 0)
                    .MinBy(pair => pair.Value.Lines.First!.Value.Order).Value!;
                DropOldest(pluginId, oldest);
            }
        }
        // WriteFile runs outside the gate, so a slow log sink cannot hold up other appends or
        // reads.
        WriteFile(pluginId, sourceId, sourceKey, writes);
        if (sourceAppeared)
        {
            ((KeyNotifier)Keys).Send();
        }
        // Line readers are not woken here directly. The key is added to the batched notice set.
        Notice([new LogKey(pluginId, sourceId, sourceKey)]);
    }

    /// <summary>A generation's source is gone — its lines leave with it (a restart is
    /// a new generation, so its old lines are replaced, not carried over).</summary>
    internal void Retire(string pluginId, Guid generationId)
    {
        var changed = new List<LogKey>();
        var windowWrites = new List<(LogKey Key, WindowCount Count)>();
        bool changedKeys = false;
        lock (gate)
        {
            // ToArray takes a snapshot, because the loop removes entries from rings while it runs.
            foreach (var entry in rings.Where(pair => pair.Key.PluginId == pluginId).ToArray())
            {
                var ring = entry.Value;
                var firstBefore = ring.Lines.First?.Value.Line.Sequence;
                var countBefore = ring.Lines.Count;
                for (var node = ring.Lines.First; node != null;)
                {
                    var next = node.Next;
                    if (node.Value.GenerationId == generationId)
                    {
                        Remove(pluginId, ring, node);
                    }
                    node = next;
                }
                if (ring.Lines.Count != countBefore)
                {
                    changed.Add(entry.Key);
                }
                if (ring.Lines.Count == 0)
                {
                    rings.Remove(entry.Key);
                    changedKeys = true;
                    // Its key outlives this generation, so a restart inside the second
                    // would count its lines against the old window — flush it now.
                    if (windows.Remove(entry.Key, out var rate) && rate.Count > 0)
                    {
                        windowWrites.Add((entry.Key, new WindowCount(rate.Count, rate.Highest)));
                    }
                }
                else if (ring.Lines.First!.Value.Line.Sequence != firstBefore)
                {
                    // Lines were removed from the front, so readers are told the gap starts at the
                    // new first line. Removals from the middle alone leave EvictedBefore as it
                    // was.
                    ring.EvictedBefore = ring.Lines.First.Value.Line.Sequence;
                }
            }
            // After the removals the plugin total can reach zero, and dropping its entry keeps
            // pluginBytes from growing with plugins that have stopped.
            if (pluginBytes.GetValueOrDefault(pluginId) == 0)
            {
                pluginBytes.Remove(pluginId);
            }
        }
        foreach (var (key, rate) in windowWrites)
        {
            WriteFile(key.PluginId, key.SourceId, key.SourceKey, [rate]);
        }
        if (changedKeys)
        {
            ((KeyNotifier)Keys).Send();
        }
        Notice(changed);
    }

    // Under the gate. Counts lines into one-second windows per source key; finished
    // windows are returned rather than written here, so no log write runs under the
    // gate.
    private void CountLines(LogKey key, ToolSourceLogEntry[] accepted, List<WindowCount> writes)
    {
        if (!windows.TryGetValue(key, out var window))
        {
            windows[key] = window = new FileWindow();
        }
        foreach (var entry in accepted)
        {
            // A window is one second of wall time — each line checks the clock rather
            // than writing on a timer, which would add a thread per source key.
            var now = time.GetTimestamp();
            // A window is flushed only when a later line arrives a second or more after it
            // started. Lines that arrive after a quiet period close the earlier window at that
            // moment.
            if (window.Count > 0 && time.GetElapsedTime(window.Start, now) >= TimeSpan.FromSeconds(1))
            {
                writes.Add(new WindowCount(window.Count, window.Highest));
                window.Count = 0;
            }
            // Count is zero either for a new window or just after a flush, so both cases start
            // fresh and take the current line's level as the highest.
            if (window.Count == 0)
            {
                window.Start = now;
                window.Highest = entry.Level;
            }
            window.Count++;
            if (entry.Level > window.Highest)
            {
                window.Highest = entry.Level;
            }
        }
    }

    private void WriteFile(string pluginId, string sourceId, string sourceKey, List<WindowCount> writes)
    {
        if (writes.Count == 0)
        {
            return;
        }
        // One summary event per finished window, rather than one per line.
        var context = (logger ?? Log.Logger).ForContext("PluginId", pluginId)
            .ForContext("SourceId", sourceId)
            .ForContext("SourceKey", sourceKey);
        foreach (var write in writes)
        {
            // The summary's level follows the highest level among its lines.
            var level = write.Highest switch
            {
                ToolSourceLogLevel.Debug => LogEventLevel.Debug,
                ToolSourceLogLevel.Warning => LogEventLevel.Warning,
                ToolSourceLogLevel.Error => LogEventLevel.Error,
                _ => LogEventLevel.Information,
            };
            context.Write(level,
                "Source log {PluginId}/{SourceId} {SourceKey} received {LineCount} lines in one second, highest level {Level}; the log view holds their text",
                pluginId, sourceId, sourceKey, write.Lines, write.Highest);
        }
    }

    private void DropOldest(string pluginId, Ring ring)
    {
        Remove(pluginId, ring, ring.Lines.First!);
        // With the ring emptied, EvictedBefore becomes NextSequence, so a reader learns that every
        // sequence number before the next one was dropped.
        ring.EvictedBefore = ring.Lines.First?.Value.Line.Sequence ?? ring.NextSequence;
    }

    private void Remove(string pluginId, Ring ring, LinkedListNode<HeldLine> node)
    {
        ring.Lines.Remove(node);
        ring.Bytes -= node.Value.Bytes;
        pluginBytes[pluginId] -= node.Value.Bytes;
    }

    // Collects changed keys and sends them once per NoticeInterval at most, so readers
    // are woken at a bounded rate for any write rate.
    private void Notice(IReadOnlyCollection<LogKey> keys)
    {
        lock (gate)
        {
            noticed.UnionWith(keys);
            // An earlier call has already scheduled a send. The keys added here go out with that
            // send, so there is at most one pending delay at any time.
            if (noticePending || noticed.Count == 0)
            {
                return;
            }
            noticePending = true;
        }
        // The delay runs outside the gate. Keys that arrive while it waits join the same batch.
        _ = Task.Delay(NoticeInterval).ContinueWith(_ =>
        {
            LogKey[] sent;
            lock (gate)
            {
                // The set is copied and cleared under the gate, so a key noticed after this point
                // starts a new delay and is not lost.
                sent = [.. noticed];
                noticed.Clear();
                noticePending = false;
            }
            foreach (var key in sent)
            {
                // Sends are fire-and-forget, so one slow subscriber does not delay the other keys.
                _ = lines.SendAsync(key);
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    // Validates an entry and cuts its text to MaxTextBytes.
    private static ToolSourceLogEntry Bound(ToolSourceLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(entry.Text);
        if (string.IsNullOrWhiteSpace(entry.Channel) || entry.Channel.Length > MaxChannelLength)
        {
            throw new ArgumentException($"A log channel has 1 to {MaxChannelLength} characters.", nameof(entry));
        }
        if (!Enum.IsDefined(entry.Level))
        {
            throw new ArgumentException("Unknown log level.", nameof(entry));
        }
        if (entry.DroppedBefore < 0)
        {
            throw new ArgumentException("A dropped-line count cannot be negative.", nameof(entry));
        }
        if (Encoding.UTF8.GetByteCount(entry.Text) <= MaxTextBytes)
        {
            return entry;
        }
        // Cut at MaxTextBytes, moving back off continuation bytes so no character is
        // split.
        var utf8 = Encoding.UTF8.GetBytes(entry.Text);
        var cut = MaxTextBytes;
        // The byte count is above MaxTextBytes, so utf8[cut] is always in range. A byte matching
        // 10xxxxxx continues a character, so the cut steps back until it sits at the start of one.
        // Example: if bytes 8190 to 8193 hold one four-byte character, the cut moves from 8192 to
        // 8190, and the text keeps 8190 bytes.
        while (cut > 0 && (utf8[cut] & 0xC0) == 0x80)
        {
            cut--;
        }
        return entry with { Text = Encoding.UTF8.GetString(utf8, 0, cut), Truncated = true };
    }

    private readonly record struct LogKey(string PluginId, string SourceId, string SourceKey);

    private sealed record HeldLine(ToolSourceLogLine Line, Guid GenerationId, long Order, int Bytes);

    private readonly record struct WindowCount(long Lines, ToolSourceLogLevel Highest);

    // Class, not struct — kept in a Dictionary and mutated in its entry.
    private sealed class FileWindow
    {
        public long Start { get; set; }

        public long Count { get; set; }

        public ToolSourceLogLevel Highest { get; set; }
    }

    private sealed class Ring
    {
        public LinkedList<HeldLine> Lines { get; } = new();

        /// <summary>
        /// Sequence numbers start at 1, so an afterSequence of 0 reads everything held.
        /// </summary>
        public long NextSequence { get; set; } = 1;

        public long Bytes { get; set; }

        /// <summary>
        /// Lines with a sequence number below this one have been dropped. Zero means nothing has
        /// been dropped yet.
        /// </summary>
        public long EvictedBefore { get; set; }
    }

    // One source key's notifier — filters the feed rather than waking on every other
    // key's writes.
    private sealed class KeyLines(ChangeFeed<LogKey> lines, LogKey key) : IChangeNotifier
    {
        public async ValueTask<IAsyncDisposable> SubscribeChangesAsync(
            Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) =>
            await lines.SubscribeAsync(
                (changed, token) => changed == key ? callback(token) : ValueTask.CompletedTask,
                cancellationToken).ConfigureAwait(false);
    }

    // Signals when the set of source keys changes.
    private sealed class KeyNotifier : IChangeNotifier
    {
        private readonly ChangeSignal signal = new("ToolSourceLogs.Keys");

        public async ValueTask<IAsyncDisposable> SubscribeChangesAsync(
            Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) =>
            await signal.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

        public void Send() => signal.Send();
    }
}
