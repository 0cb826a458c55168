/*
 * Acts as a Serilog sink that keeps a bounded history of events carrying a PluginId property, held
 * separately for each plugin. Emit files each kept event under one lock into one of two queues for
 * its plugin, ordinary lines or errors. Each entry is stamped with a sequence number that is
 * shared across both of that plugin's queues. Read uses this number to merge the two queues back
 * into emission order. Change subscribers are signalled when a plugin's error queue first becomes
 * non-empty.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using Serilog.Core;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Bounded recent plugin load/runtime diagnostics. Only events already enriched
/// with PluginId are kept.
/// </summary>
public sealed class PluginLogBuffer : ILogEventSink, IChangeNotifier
{
    /// <summary>Lines and errors are separately bounded per plugin.</summary>
    public const int MaxEntriesPerPlugin = 500;
    public const int MaxTextLength = 8192;
    private readonly Lock gate = new();
    private readonly Dictionary<string, Ring> rings = new(StringComparer.Ordinal);
    private readonly ChangeSignal errors = new("PluginLogBuffer", null);

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        errors.SubscribeAsync(callback, cancellationToken);

    public void Emit(LogEvent logEvent)
    {
        ArgumentNullException.ThrowIfNull(logEvent);
        // Events without a non-blank string PluginId are dropped, so only plugin-scoped events
        // enter the buffer.
        if (logEvent.Properties.TryGetValue("PluginId", out var idValue) &&
            idValue is ScalarValue { Value: string id } && !string.IsNullOrWhiteSpace(id))
        {
            logEvent.Properties.TryGetValue("SourceContext", out var sourceValue);
            string? sourceId = sourceValue is ScalarValue { Value: string sourceText }
                ? sourceText : null;
            // The message and exception text are rendered and truncated before the lock is taken,
            // which keeps the locked section to queue work only.
            var entry = new PluginLogEntry(logEvent.Timestamp, logEvent.Level,
                sourceId,
                Bound(logEvent.RenderMessage(CultureInfo.InvariantCulture)),
                logEvent.Exception is null ? null : Bound(logEvent.Exception.ToString()));
            var error = logEvent.Level >= LogEventLevel.Error;
            bool signal;
            lock (gate)
            {
                if (!rings.TryGetValue(id, out var ring)) rings[id] = ring = new();
                var queue = error ? ring.Errors : ring.Lines;
                // When a queue is full, its oldest entry is dropped before the new one is added.
                // Each queue therefore stays at 500 entries or fewer, and once an error is kept
                // its queue never drops back to empty.
                if (queue.Count == MaxEntriesPerPlugin) queue.Dequeue();
                // Next is shared by both queues, so the sequence numbers let Read interleave lines
                // and errors in the order Emit received them.
                queue.Enqueue((ring.Next++, entry));
                // This is true only when the error queue has just gone from empty to one entry,
                // which means it is the first error kept for this plugin.
                signal = error && queue.Count == 1;
            }
            // The signal is sent after the lock has been released.
            if (signal) errors.Send();
        }
    }

    public ImmutableArray<PluginLogEntry> Read(string pluginId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        lock (gate)
        {
            // An unknown id gives an empty array. Otherwise a new array is built and wrapped
            // without a further copy, so the caller holds a snapshot that later Emit calls do not
            // change.
            return rings.TryGetValue(pluginId, out var ring)
                ? ImmutableCollectionsMarshal.AsImmutableArray(
                    ring.Lines.Concat(ring.Errors).OrderBy(static kept => kept.Sequence)
                        .Select(static kept => kept.Entry).ToArray())
                : ImmutableArray<PluginLogEntry>.Empty;
        }
    }

    /// <summary>Bounded failure count.</summary>
    public int ErrorCount(string pluginId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        lock (gate)
        {
            // The count is capped at MaxEntriesPerPlugin, because older errors are discarded once
            // that limit is reached.
            return rings.TryGetValue(pluginId, out var ring) ? ring.Errors.Count : 0;
        }
    }

    /// <summary>
    /// For example, a 10,000-character text keeps its first 8,192 characters plus " …", which makes
    /// 8,194 characters in all.
    /// </summary>
    private static string Bound(string text) =>
        text.Length <= MaxTextLength ? text : text[..MaxTextLength] + " …";

    private sealed class Ring
    {
        public long Next { get; set; }
        public Queue<(long Sequence, PluginLogEntry Entry)> Lines { get; } = new();
        public Queue<(long Sequence, PluginLogEntry Entry)> Errors { get; } = new();
    }
}
