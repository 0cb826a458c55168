/*
 * Describes one worker connection: its provider and display name, availability with diagnostic
 * text, worker slot counts and the selectable models; worker maximum and free slots may be null
 * while occupied slots is always a number.
 */
using System.Collections.Generic;

namespace Taldenix.Agent.Sdk;

public sealed record WorkerConnectionOptions(
        string                    ConnectionId,
        string                    ProviderId,
        string                    DisplayName,
        bool                      Available,
        string                    Diagnostic,
        int?                      MaximumWorkers,
        int                       OccupiedSlots,
        int?                      FreeSlots,
        IReadOnlyList<ModelChoice> Models)
{
    /// <summary>
    /// Declared outside the positional parameters, so constructing the record does not require it;
    /// it is set only through an object initializer or a with expression and stays null otherwise.
    /// </summary>
    public WorkerAccountUsage? AccountUsage { get; init; }
}
