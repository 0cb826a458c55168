using System.Collections.Immutable;

using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// <see cref="IConversationClears"/> over this loop's live set of registered participants.
/// </summary>
internal sealed class SessionClears(SessionManager manager) : IConversationClears
{
    private readonly SessionManager manager = manager;

    private readonly Lock gate = new();

    // Published as an immutable array: ClearConversations takes one snapshot and clears everything in it, so a
    // participant registered mid-clear cannot be handed just after its own wipe.
    private ImmutableArray<Entry> registrations = [];

    /// <inheritdoc />
    public async ValueTask<IPluginRegistration> RegisterAsync(string featureId, IConversationClearParticipant participant, CancellationToken cancellationToken = default)
    {
        // Empty or whitespace feature ids are rejected before anything is counted or registered.
        ArgumentException.ThrowIfNullOrWhiteSpace(featureId);
        ArgumentNullException.ThrowIfNull(participant);

        // Count goes first: a clear that runs right after registration must already see this loop as populated.
        await this.manager.AddClearParticipantsAsync([featureId], cancellationToken).ConfigureAwait(false);

        var entry = new Entry(featureId, participant);
        using (this.gate.EnterScope())
            this.registrations = this.registrations.Add(entry);
        return new Registration(this, entry);
    }

    /// <summary>
    /// The array is immutable, so the caller can iterate the returned value outside the lock while
    /// registrations keep changing.
    /// </summary>
    internal ImmutableArray<Entry> Snapshot()
    {
        using (this.gate.EnterScope())
            return this.registrations;
    }

    /// <summary>
    /// This lets a clear working from an earlier snapshot skip entries that were disposed after the
    /// snapshot was taken.
    /// </summary>
    internal bool IsLive(Entry entry)
    {
        using (this.gate.EnterScope())
            return this.registrations.Contains(entry);
    }

    private void Remove(Entry entry)
    {
        using (this.gate.EnterScope())
            this.registrations = this.registrations.Remove(entry);
    }

    /// <summary>
    /// reference equality even though it is a record: participants are objects, not data, and two
    /// registrations of the same participant are two independent tokens that clear independently.
    /// </summary>
    internal sealed record Entry(string FeatureId, IConversationClearParticipant Participant)
    {
        /// <summary>
        /// Because equality is by reference, ImmutableArray.Remove and Contains match only this
        /// exact token. Registering one participant twice yields two entries, and disposing one
        /// leaves the other live.
        /// </summary>
        public bool Equals(Entry? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    }

    private sealed class Registration(SessionClears owner, Entry entry) : IPluginRegistration
    {
        public ValueTask DisposeAsync()
        {
            // Disposing twice is harmless, because removing an entry that is already gone leaves
            // the array unchanged.
            owner.Remove(entry);
            return ValueTask.CompletedTask;
        }
    }
}
