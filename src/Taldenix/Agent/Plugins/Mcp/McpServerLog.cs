using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>One timestamped line in a server's log window.</summary>
/// <param name="Sequence">Monotonic sequence — the cursor the window reads by.</param>
/// <param name="ProjectId">The project the server runs in — kept so the window can filter by pane.</param>
internal sealed record McpServerLogLine(long Sequence, DateTimeOffset Timestamp, ToolSourceLogLevel Level,
    string Channel, ConversationOwner Owner, Guid? ProjectId, string Text, bool Truncated);

/// <param name="Dropped">Lines the ring discarded — the GUI reports the gap rather than hiding it.</param>
internal sealed record McpServerLogPage(IReadOnlyList<McpServerLogLine> Lines, long Dropped);

/// <summary>
/// The MCP plugin's server logs: one ring per correlation key — <c>plugin</c> for the
/// plugin-owned global server, each pane's control key for a session server — keeps a bounded
/// window of entries. Not persisted.
/// </summary>
internal sealed class McpServerLog
{
    internal const int MaxLines = 2000;
    internal const string PluginKey = "plugin";

    readonly object gate = new();
    readonly Dictionary<string, (Queue<McpServerLogLine> Lines, long Dropped)> rings = new(StringComparer.Ordinal);
    long sequence;

    internal event Action<string>? Appended;

    internal void Append(string key, ConversationOwner owner, Guid? projectId, ToolSourceLogEntry entry)
    {
        lock (gate)
        {
            if (!rings.TryGetValue(key, out var ring)) ring = (new Queue<McpServerLogLine>(), 0);
            var queue = ring.Lines;
            // The sequence is shared across all keys, so lines from different rings still order
            // globally.
            queue.Enqueue(new McpServerLogLine(++sequence, entry.Timestamp, entry.Level, entry.Channel,
                owner, projectId, entry.Text ?? string.Empty, entry.Truncated));
            // Trims to MaxLines after each enqueue; with 2000 already held, the 2001st line evicts
            // the oldest and Dropped rises by one.
            while (queue.Count > MaxLines)
            {
                queue.Dequeue();
                ring.Dropped++;
            }
            // The tuple is a value copy, so the updated Dropped count only sticks once it is
            // written back here.
            rings[key] = ring;
        }
        // Raised outside the lock so a handler can call Read without deadlocking or holding up
        // other writers.
        Appended?.Invoke(key);
    }

    /// <summary>The key's lines for <paramref name="projectId"/> — passing null returns every
    /// project's lines.</summary>
    internal McpServerLogPage Read(string key, Guid? projectId = null)
    {
        lock (gate)
        {
            if (!rings.TryGetValue(key, out var ring))
                return new McpServerLogPage(Array.Empty<McpServerLogLine>(), 0);
            var lines = new List<McpServerLogLine>();
            // The lines are copied while the lock is held, so callers can enumerate the page after
            // later appends.
            lines.AddRange(ring.Lines.Where(line => !projectId.HasValue || line.ProjectId == projectId));
            return new McpServerLogPage(lines.AsReadOnly(), ring.Dropped);
        }
    }

    /// <summary>Whether a key's ring currently holds any line.</summary>
    internal bool HasLines(string key)
    {
        lock (gate) return rings.TryGetValue(key, out var ring) && ring.Lines.Count != 0;
    }

    internal void Remove(string key)
    {
        // Removing a key also resets its dropped count; a later append starts a fresh ring at
        // zero.
        lock (gate) rings.Remove(key);
    }
}
