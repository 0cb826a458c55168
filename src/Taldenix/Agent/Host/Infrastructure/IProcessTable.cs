namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Snapshots operating-system processes whose real UNIX session matches.
/// </summary>
public interface IProcessTable
{
    /// <summary>
    /// Returns a snapshot of process ids, which may already be stale when read.
    /// </summary>
    IReadOnlyList<int> InSession(int sessionId);
}
