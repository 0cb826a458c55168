using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core;

public sealed partial class DataStoreLocations
{
    /// <summary>Guards the move state, the users and the holders.</summary>
    private readonly Lock useGate = new();
    /// <summary>
    /// Compared by reference, because users are invocation objects or fresh objects, never values.
    /// </summary>
    private readonly Dictionary<object, string> users = new(ReferenceEqualityComparer.Instance);
    private readonly List<Holder> holders = [];
    /// <summary>Owners currently released or reopening inside the move's work stop.</summary>
    private readonly HashSet<object> ownersInCall = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Both start completed, so that with no move under way nobody waits.
    /// </summary>
    private TaskCompletionSource moveEnded = Completed();
    private TaskCompletionSource usersDrained = Completed();
    private bool moving;
    /// <summary>
    /// Separate from moving: this refuses a second move from the start, while moving only pauses
    /// users once the copy is near.
    /// </summary>
    private bool moveRunning;
    private DataStoreMoveState state = new(null, null, 0, 0, null);

    /// <summary>Something that holds files under the folder, until its registration is disposed.</summary>
    private sealed record Holder(object Owner, string Name, IDataStoreHolder Target, Func<string, ValueTask>? Disable);

    private sealed class Registration(Action removed) : IPluginRegistration
    {
        private int disposed;

        public ValueTask DisposeAsync()
        {
            // Disposing twice removes the holder only once.
            if (Interlocked.Exchange(ref disposed, 1) == 0) { removed(); }
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>Holds the files until disposed; the idle instance does nothing.</summary>
    private sealed class Use(DataStoreLocations owner, object user) : IDisposable
    {
        /// <summary>
        /// The idle use has no owner, so disposing it never calls Exit.
        /// </summary>
        internal static readonly Use None = new(null!, new object());
        private int disposed;

        public void Dispose()
        {
            if (owner is not null && Interlocked.Exchange(ref disposed, 1) == 0) { owner.Exit(user); }
        }
    }

    /// <summary>Ends one use; the last one out lets a waiting move start.</summary>
    private void Exit(object user)
    {
        lock (useGate)
        {
            // Only the removal that empties the map completes the drain, so a user still inside
            // keeps the move waiting.
            if (users.Remove(user) && users.Count == 0) { usersDrained.TrySetResult(); }
        }
    }

    private void SetMoving(bool value, string? location, string? problem = null)
    {
        lock (useGate)
        {
            moving = value;
            if (value)
            {
                // Fresh sources per move; completing the old ones would wrongly wake waiters of a
                // move already ended.
                moveEnded = new(TaskCreationOptions.RunContinuationsAsynchronously);
                usersDrained = new(TaskCreationOptions.RunContinuationsAsynchronously);
                // With no users the drain is complete at once, since no Exit would complete it.
                if (users.Count == 0) { usersDrained.TrySetResult(); }
            }
            else { moveEnded.TrySetResult(); }
        }
        // Published after the flag is cleared, outside the lock.
        if (!value) { Publish(location, null, 0, 0, problem); }
    }

}
