/*
 * Gates session commands and holds the service's lifecycle flags. Each admitted command is a
 * CommandActivity kept in a shared set under one lock. It also rides an AsyncLocal as the ambient
 * activity, so commands started inside it record it as their parent. SuspendCommands installs a
 * single CommandFence, and while it stands, new top-level commands are refused but children of
 * admitted commands and allowShutdown callers still enter. WaitForDrainAsync waits for the set to
 * empty, and Release reopens admission.
 */
using System.Collections.Generic;
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>The service's command gate: commands that begin while commands are suspended are refused,
/// while those already admitted are counted and drained with <see cref="CommandFence.WaitForDrainAsync"/>.</summary>
internal sealed class SessionsLifetime
{
    private readonly Lock gate = new();
    private readonly HashSet<CommandActivity> commands = [];
    /// <summary>
    /// The activity for the current async flow. A command begun here becomes its child, and End
    /// restores the parent.
    /// </summary>
    private readonly AsyncLocal<CommandActivity?> context = new();
    private readonly HashSet<Guid> closingProjects = [];

    internal SemaphoreSlim WorkflowGate { get; } = new(1, 1);

    /// <summary>Milliseconds since the given timestamp, which then moves to now: one step of a timed sequence.</summary>
    internal long MeasureStep(ref long step)
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        // The cast drops fractions: a step 250.7 ms ago yields 250, and step then becomes now.
        var elapsed = (long)System.Diagnostics.Stopwatch.GetElapsedTime(step, now).TotalMilliseconds;
        step = now;
        return elapsed;
    }

    internal SemaphoreSlim RecoveryGate { get; } = new(1, 1);

    internal bool ShuttingDown => shuttingDown;
    internal bool ShutdownCompleted { get; private set; }
    internal bool QueuesRecovered => queuesRecovered;
    internal bool ImportingRoster => importingRoster;
    internal bool Candidate { get; private set; }
    internal bool Activated { get; private set; }
    internal bool RetiringForReplacement { get; private set; }

    private volatile bool shuttingDown;
    private CommandFence? fence;
    private volatile bool queuesRecovered;
    private volatile bool importingRoster;
    internal bool CommandsSuspended { get { lock (gate) return fence != null; } }
    internal void MarkShuttingDown() => shuttingDown = true;
    internal void CompleteShutdown() => ShutdownCompleted = true;
    internal void MarkQueuesRecovered(bool recovered = true) => queuesRecovered = recovered;
    internal void BeginCandidate() => Candidate = true;
    internal void BeginRosterImport() => importingRoster = true;
    internal void BeginRetirement() => RetiringForReplacement = true;
    internal void CompleteActivation() => Activated = true;
    /// <summary>
    /// Clears the import and candidate flags only; Activated and the other flags keep their values.
    /// </summary>
    internal void Promote()
    {
        importingRoster = false;
        Candidate = false;
    }

    internal bool IsClosing(Guid projectId) { lock (gate) return closingProjects.Contains(projectId); }

    internal bool AnyClosing { get { lock (gate) return closingProjects.Count > 0; } }
    internal void BeginClosing(Guid projectId) { lock (gate) closingProjects.Add(projectId); }
    internal void EndClosing(Guid projectId) { lock (gate) closingProjects.Remove(projectId); }
    internal static CoreServiceUnavailableException CommandsRefused() => new("core.sessions");

    internal CommandActivity BeginCommand(bool allowShutdown = false, bool background = false) =>
        TryBeginCommand(allowShutdown, background) ?? throw CommandsRefused();

    internal CommandActivity? TryBeginCommand(bool allowShutdown = false, bool background = false)
    {
        lock (gate)
        {
            // Only background commands are refused once shutdown starts; foreground commands still
            // pass this check.
            if (background) ObjectDisposedException.ThrowIf(shuttingDown, this);
            var parent = context.Value;
            // While a fence stands, a command is admitted only if allowShutdown is set or its
            // parent is still active. Work nested inside an admitted command can finish, so the
            // drain it is waiting on can complete.
            if (fence != null && !allowShutdown && (parent == null || !commands.Contains(parent))) return null;
            var activity = new CommandActivity(this, parent, background);
            commands.Add(activity);
            // Makes the new activity ambient, so further commands begun in this flow nest under
            // it.
            context.Value = activity;
            return activity;
        }
    }

    internal async Task<T> WithinAsync<T>(CommandActivity command, Func<Task<T>> operation)
    {
        ArgumentNullException.ThrowIfNull(command);
        var previous = context.Value;
        // Runs the operation as part of the given command and then restores the previous ambient
        // activity, even if the operation throws.
        context.Value = command;
        try { return await operation().ConfigureAwait(false); }
        finally { context.Value = previous; }
    }

    internal Task[] BackgroundCommands()
    {
        lock (gate) return [.. commands.Where(activity => activity.Background).Select(activity => activity.Completion.Task)];
    }

    internal bool InBackgroundCommand()
    {
        lock (gate)
        {
            // Walks the parent chain. An ancestor already ended is no longer in commands and does
            // not count.
            for (var activity = context.Value; activity != null; activity = activity.Parent)
                if (activity.Background && commands.Contains(activity)) return true;
            return false;
        }
    }

    internal CommandFence SuspendCommands()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(shuttingDown, this);
            if (fence != null) throw new InvalidOperationException("Session commands are already suspended.");
            var active = context.Value;
            // A caller inside an active command would wait on its own drain, so the request is
            // refused.
            if (active != null && commands.Contains(active))
                throw new InvalidOperationException("Command handoff must be requested outside an active command.");
            return fence = new CommandFence(this);
        }
    }

    internal bool Holds(CommandFence suspension) { lock (gate) return ReferenceEquals(fence, suspension); }

    private void End(CommandActivity activity)
    {
        lock (gate)
        {
            commands.Remove(activity);
            // Completing the task wakes BackgroundCommands and drain waiters. TrySetResult
            // tolerates a repeated Dispose.
            activity.Completion.TrySetResult();
            // Restores the parent only if this activity is still ambient here, so a later activity
            // set in this flow stays in place.
            if (ReferenceEquals(context.Value, activity)) context.Value = activity.Parent;
        }
    }

    internal sealed class CommandActivity(SessionsLifetime owner, CommandActivity? parent, bool background) : IDisposable
    {
        internal CommandActivity? Parent { get; } = parent;
        internal bool Background { get; } = background;
        /// <summary>
        /// Continuations run asynchronously, so drain waiters never resume inline while End holds
        /// the gate.
        /// </summary>
        internal TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void Dispose() => owner.End(this);
    }

    internal sealed class CommandFence(SessionsLifetime owner)
    {
        private bool disposed;

        internal async Task WaitForDrainAsync(CancellationToken cancellationToken = default)
        {
            while (true)
            {
                // Each pass snapshots the commands active now and waits for them. Commands still
                // admitted during the wait are caught by the next pass, and the loop returns only
                // when the set is empty.
                cancellationToken.ThrowIfCancellationRequested();
                Task[] activeCommands;
                lock (owner.gate)
                {
                    ObjectDisposedException.ThrowIf(disposed, this);
                    // A release or the start of shutdown ends the wait with
                    // ObjectDisposedException.
                    ObjectDisposedException.ThrowIf(owner.shuttingDown, owner);
                    activeCommands = [.. owner.commands.Select(activity => activity.Completion.Task)];
                    if (activeCommands.Length == 0) return;
                }
                await Task.WhenAll(activeCommands).WaitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        internal bool Release()
        {
            lock (owner.gate)
            {
                // A second call returns false. The owner's fence is cleared only when it is still
                // this one.
                if (disposed) return false;
                disposed = true;
                if (ReferenceEquals(owner.fence, this)) owner.fence = null;
                return true;
            }
        }
    }
}
