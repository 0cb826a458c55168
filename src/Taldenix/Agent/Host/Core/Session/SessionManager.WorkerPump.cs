/*
 * Runs passes that start autonomous workers until no more start; EndPumpPass, given the shutdown
 * flag, decides whether another pass follows. Any exception marks the pump failed and is reported.
 */
using Taldenix.Agent.Host.Inference.Contracts;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager
{
    private async Task PumpWorkersAsync()
    {
        try
        {
            while (true)
            {
                workers.BeginPumpPass();
                while (await TryStartAutonomousWorkerAsync().ConfigureAwait(false)) { }
                if (!workers.EndPumpPass(lifetime.ShuttingDown)) break;
            }
        }
        catch (Exception exception)
        {
            workers.PumpFailed();
            ReportWorkerSchedulingFailure(null, null, exception);
        }
    }
}
