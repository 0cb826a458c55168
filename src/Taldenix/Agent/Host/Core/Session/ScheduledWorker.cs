namespace Taldenix.Agent.Host.Core.Session;


/// <summary>
/// The slot a worker holds from admission until Released completes.
/// </summary>
internal sealed class ScheduledWorker(StoredSession worker)
{
    internal StoredSession Worker { get; } = worker;
    internal long AdmittedTimestamp { get; init; }

    // Scheduling may overlap across connections, so run ownership cannot be inferred solely
    // from the worker's current state.
    internal Guid RunId { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Empty unless it is set when the slot is created.
    /// </summary>
    internal IReadOnlyList<StoredPromptClaim> CommunicationClaims { get; init; } = [];

    internal WorkerCancellation Cancellation { get; } = new();

    internal TaskCompletionSource Released { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
