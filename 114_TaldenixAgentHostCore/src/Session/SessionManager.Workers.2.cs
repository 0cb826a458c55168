using Taldenix.Agent.Host.Inference.Contracts;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager
{
    private async Task PumpWorkersAsync()
    {
        try
        {
            // Passes repeat while EndPumpPass reports more work arrived during the pass; shutdown
            // ends the loop.
            while (true)
            {
                workers.BeginPumpPass();
                // Admits workers one by one until none more can start in this pass.
                while (await AdmitNextWorkerAsync().ConfigureAwait(false)) { }
                if (!workers.EndPumpPass(lifetime.ShuttingDown)) break;
            }
        }
        catch (Exception exception)
        {
            // Any failure marks the pump failed before reporting it, with no specific worker or
            // run to name.
            workers.PumpFailed();
            ReportWorkerSchedulingFailure(null, null, exception);
        }
    }

    // The wake start of one worker.
    private async Task<StoredSession> RecordWakeWorkerStartAsync(Guid workerId, Guid runId, CancellationToken cancellationToken, long expectedRevision = 0, string? stage = null) =>
        await store.CreateWakeStartAsync(
            workerId, runId, owners.Claim.ClaimToken, sharedWorkCore.NextStartWaker(), cancellationToken,
            expectedRevision: expectedRevision, stage: stage).ConfigureAwait(false);
}
