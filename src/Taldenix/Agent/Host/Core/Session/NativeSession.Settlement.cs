namespace Taldenix.Agent.Host.Core.Session;

/// <summary>What a session's manager asks of a run's end and of a failed teardown.</summary>
public sealed partial class NativeSession
{
    /// <summary>A teardown that began and failed leaves the runtime's state unknown.</summary>
    internal bool TeardownUnresolved
    {
        get { lock (guard) return disposal?.Task.IsFaulted == true; }
    }

    /// <summary>Waits until the run settles; a run that already settled, or another run, needs no wait.</summary>
    internal async Task WaitForRunSettlementAsync(Guid runId, CancellationToken cancellationToken = default)
    {
        Task? settled;
        lock (guard) settled = currentRun?.RunId == runId ? runSettled?.Task : null;
        if (settled is null) return;
        // A session disposed mid-run fails the waiter; the run is over either way.
        try { await settled.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (ObjectDisposedException) { }
    }
}
