using System.Collections.Concurrent;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>Notice-once gating keyed by <c>(identity, kind)</c>. <see cref="First"/> returns <c>true</c> the first time a notice is raised for an identity, <c>false</c> thereafter; <see cref="Clear"/> drops every notice for an identity so its state can be re-announced.</summary>
internal sealed class McpNotices
{
    /// <summary>
    /// The byte value is never read. Only key presence marks a notice as shown.
    /// </summary>
    private readonly ConcurrentDictionary<(string, string), byte> logged = new();

    internal bool First(string identity, string notice) => logged.TryAdd((identity, notice), 0);

    /// <summary>
    /// Clearing while First runs for the same identity can drop a just-added key. Then that notice
    /// shows again, so a reset may repeat one warning.
    /// </summary>
    internal void Clear(string identity) { foreach (var key in logged.Keys) { if (key.Item1 == identity) logged.TryRemove(key, out _); } }
}
