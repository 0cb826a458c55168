namespace Taldenix.Agent.Host.Core.Prompts;

public sealed partial class ConsentRecords
{
    /// <summary>
    /// Reads the records again and hands every live observation the decision for its key, so an
    /// answer or an outside edit reaches each observer of that key.
    /// </summary>
    private async Task RescanAsync(CancellationToken cancellationToken)
    {
        await rescanGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ConsentObservation[] current;
            lock (observersLock) current = observers.ToArray();
            if (current.Length == 0) return;
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            foreach (var observation in current)
                observation.Update(Decide(document, observation.Key, observation.Fingerprint));
        }
        finally
        {
            rescanGate.Release();
        }
    }
}
