/*
 * Resumes sessions at startup and logs which were continued. The resumable list is read first,
 * then preparation with the note returns queue changes that are each passed to ObserveQueue, and a
 * session counts as continued when any change names it. Every other resumable session is logged
 * with its lifecycle status and whether it is still listed on a second read.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Inference.Contracts;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Owns sessions, their transcripts, and their turns.</summary>
public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    // Startup: open the sessions notes found and continue their turns.
    public async Task ResumeNamedSessionsOnceAsync(string note, CancellationToken cancellationToken)
    {
        IReadOnlyList<ConversationOwner> resumable = await store.ReadResumeSessionsAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<StoredQueueChange<Guid>> projectDrain = await store.PrepareSessionResumptionAsync(note, cancellationToken).ConfigureAwait(false);
        foreach (StoredQueueChange<Guid> change in projectDrain) ObserveQueue(change);
        // Nothing is logged when no session was resumable.
        if (resumable.Count != 0)
        {
            HashSet<Guid> continued = [.. projectDrain.Select(change => change.Owner.Id)];
            HashSet<Guid> reloaded = [.. (await store.ReadResumeSessionsAsync(cancellationToken).ConfigureAwait(false)).Select(owner => owner.Id)];
            var skipped = new List<string>();
            foreach (ConversationOwner owner in resumable.Where(owner => !continued.Contains(owner.Id)))
            {
                StoredSessionLifecycle? lifecycle = await store.ReadSessionLifecycleAsync(owner, cancellationToken).ConfigureAwait(false);
                // For example, a session with no lifecycle that is gone on the second read logs as
                // "<id> missing dropped".
                skipped.Add($"{owner.Id} {lifecycle?.Status.ToString() ?? "missing"} {(reloaded.Contains(owner.Id) ? "kept until Ready" : "dropped")}");
            }
            logger.Information("Session resumption continues {SessionIds} and skips {Skipped}", continued.ToArray(), skipped.ToArray());
        }
    }
}
