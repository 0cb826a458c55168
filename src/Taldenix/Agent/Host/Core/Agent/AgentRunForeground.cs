namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// The processes agent runs opened, as the platform's foreground keeper asks about them: when an
/// application a run launched takes the screen from this one, the keeper takes it back, once per
/// launch. A launch counts for <see cref="ReclaimWindow"/>; a run's process that starts its own
/// session makes every process of that session count as its own.
/// </summary>
public sealed class AgentRunForeground
{
    /// <summary>How long after a launch its window taking the screen is reclaimed.</summary>
    public static readonly TimeSpan ReclaimWindow = TimeSpan.FromMinutes(1);

    private readonly Lock gate = new();
    private readonly Dictionary<int, long> opened = [];

    /// <summary>True while some recent launch may still take the screen.</summary>
    public bool Watching
    {
        get
        {
            lock (gate)
            {
                Expire();
                return opened.Count > 0;
            }
        }
    }

    /// <summary>A run's process was started with this operating-system id.</summary>
    public void Opened(int processId)
    {
        if (processId <= 0) return;
        lock (gate) opened[processId] = Environment.TickCount64;
    }

    /// <summary>A run's process that was reported opened has ended; its windows are no longer reclaimed.</summary>
    public void Closed(int processId)
    {
        lock (gate) opened.Remove(processId);
    }

    /// <summary>
    /// Whether the screen should be taken back from <paramref name="processId"/>: true, once, when
    /// it or the leader of its session <paramref name="sessionId"/> is a recent launch of a run.
    /// </summary>
    public bool TakeReclaim(int processId, int sessionId)
    {
        lock (gate)
        {
            Expire();
            return opened.Remove(processId) || (sessionId > 0 && opened.Remove(sessionId));
        }
    }

    private void Expire()
    {
        var cutoff = Environment.TickCount64 - (long)ReclaimWindow.TotalMilliseconds;
        foreach (var stale in opened.Where(entry => entry.Value < cutoff).Select(entry => entry.Key).ToList())
            opened.Remove(stale);
    }
}
