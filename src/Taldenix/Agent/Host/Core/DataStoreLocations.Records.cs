using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core;

public sealed partial class DataStoreLocations
{
    /// <summary>Reports a move that will not run, for the caller and the log.</summary>
    private DataStoreMoveResult Refuse(string? current, string problem)
    {
        logger.Warning("The data store move was refused: {Problem}", problem);
        Publish(current, null, 0, 0, problem);
        return new(false, problem);
    }

    /// <summary>Records what the settings window reads and tells it.</summary>
    private void Publish(string? location, string? phase, long copied, long total, string? problem)
    {
        using (useGate.EnterScope())
        {
            state = new(location, phase, copied, total, problem);
        }
        // Sent outside the lock so subscribers that read State do not block on useGate.
        changes.Send();
    }
}
