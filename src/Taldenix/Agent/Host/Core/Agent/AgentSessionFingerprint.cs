/*
 * These types decide whether an agent session can continue, track submitted input, and bind tool
 * requests to the active run. AgentSessionFingerprint compares two sets of runtime inputs field by
 * field and names the fields that differ. AgentSubmission follows one input through the runtime's
 * turn-started and turn-completed events, recording the turn identity, marking the input accepted
 * and calling an optional acknowledgement callback. AgentToolRunBinding keeps at most one active
 * run in a slot guarded by compare-exchange, and each lease clears only the run it installed.
 * SessionFacts is the environment saved with a conversation.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>Every runtime fact that would silently alter an existing native session whenever the user chooses to continue it. Continuation never replaces a live runtime; this predicate merely recognizes continuations whose inputs are exactly the session already in memory.</summary>
internal sealed record AgentSessionFingerprint(
    string ConnectionId,
    string? ProviderId,
    string? ModelId,
    string? Instructions,
    LlmAgentRuntimePolicyKind? RuntimePolicy,
    CommandSandboxLevel? SandboxLevel,
    bool NetworkAllowed,
    string WritableRoots,
    string Tools,
    string ContextPolicy,
    int? MaxToolRounds,
    bool AllowRuntimeBackgroundWork,
    string Rules)
{
    /// <summary>
    /// Returns a comma-separated list of the names of fields that differ. When nothing differs it
    /// returns an empty string rather than null.
    /// </summary>
    internal string? Differences(AgentSessionFingerprint other)
    {
        ArgumentNullException.ThrowIfNull(other);
        var changed = new List<string>();
        if (ConnectionId != other.ConnectionId) changed.Add(nameof(ConnectionId));
        if (ProviderId != other.ProviderId) changed.Add(nameof(ProviderId));
        if (ModelId != other.ModelId) changed.Add(nameof(ModelId));
        if (Instructions != other.Instructions)
        {
            var native = Instructions ?? string.Empty;
            var requested = other.Instructions ?? string.Empty;
            // Null instructions count as empty when measured, so null against "" reports "0 to 0
            // characters, first difference at 0". "abc" against "abd" reports 3 to 3 characters,
            // first difference at 2.
            changed.Add($"{nameof(Instructions)} ({native.Length} to {requested.Length} characters, first difference at {native.AsSpan().CommonPrefixLength(requested.AsSpan())})");
        }
        if (RuntimePolicy != other.RuntimePolicy) changed.Add(nameof(RuntimePolicy));
        if (SandboxLevel != other.SandboxLevel) changed.Add(nameof(SandboxLevel));
        if (NetworkAllowed != other.NetworkAllowed) changed.Add(nameof(NetworkAllowed));
        if (WritableRoots != other.WritableRoots) changed.Add(nameof(WritableRoots));
        if (Tools != other.Tools)
        {
            // Tool names are held in one string separated by NUL characters. Except is a set
            // difference, so "a\0b" against "b\0c" reports added: c and removed: a. A change in
            // order alone reports both lists empty.
            var nativeTools = Tools.Split('\0');
            var requestedTools = other.Tools.Split('\0');
            changed.Add($"{nameof(Tools)} (added: {string.Join(" ", requestedTools.Except(nativeTools))}; removed: {string.Join(" ", nativeTools.Except(requestedTools))})");
        }
        if (ContextPolicy != other.ContextPolicy) changed.Add(nameof(ContextPolicy));
        if (MaxToolRounds != other.MaxToolRounds) changed.Add(nameof(MaxToolRounds));
        if (AllowRuntimeBackgroundWork != other.AllowRuntimeBackgroundWork) changed.Add(nameof(AllowRuntimeBackgroundWork));
        if (Rules != other.Rules) changed.Add(nameof(Rules));
        return string.Join(", ", changed);
    }
}

/// <summary>One unauthored provider input correlated to its runtime acknowledgement.</summary>
internal sealed class AgentSubmission(Func<SessionSubmissionAcknowledgement, ValueTask>? acknowledged = null)
{
    /// <summary>
    /// The callback is held here and invoked by AcceptAsync.
    /// </summary>
    private Func<SessionSubmissionAcknowledgement, ValueTask>? accepted = acknowledged;
    private SessionSubmissionAcknowledgement? nativeIdentity;

    public InputAcceptance Acceptance { get; private set; } = InputAcceptance.WaitingForTurnStart;
    /// <summary>
    /// The Volatile read pairs with the Volatile write in ObserveAsync, so every reader sees the
    /// identity recorded for the turn.
    /// </summary>
    internal SessionSubmissionAcknowledgement? NativeIdentity => Volatile.Read(ref nativeIdentity);
    public string? ThreadId => NativeIdentity?.LlmThreadId;
    public string? TurnId => NativeIdentity?.LlmTurnId;
    public string? AcknowledgementDiagnostic { get; private set; }

    public void Dispatching()
    {
        // This step only moves forward from WaitingForTurnStart. After acceptance it has no
        // effect.
        if (Acceptance is InputAcceptance.WaitingForTurnStart) Acceptance = InputAcceptance.Dispatching;
    }

    public async ValueTask AcceptAsync()
    {
        // Acceptance is set before the await, so a repeated call returns early and the callback
        // runs at most once. If no turn has started, the callback receives null thread and turn
        // ids.
        if (Acceptance is InputAcceptance.Accepted) return;
        Acceptance = InputAcceptance.Accepted;
        if (accepted is null) return;
        try { await accepted(new SessionSubmissionAcknowledgement(ThreadId, TurnId)).ConfigureAwait(false); }
        catch (Exception error)
        {
            // A failing callback does not fail the submission. Its message is kept for diagnostics
            // and logged.
            AcknowledgementDiagnostic = error.Message;
            Serilog.Log.Error(error, "Could not record runtime submission acknowledgement");
        }
    }

    /// <summary>
    /// Returns null for every event except turn completion. A turn-started event records the
    /// identity and accepts the input before that check runs.
    /// </summary>
    public async ValueTask<InputRunOutcome?> ObserveAsync(Taldenix.Inference.Connect.LLM.LlmAgentEvent item)
    {
        if (item is Taldenix.Inference.Connect.LLM.LlmAgentTurnStartedEvent started)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(started.ThreadId);
            ArgumentException.ThrowIfNullOrWhiteSpace(started.TurnId);
            // A repeated start with the same ids is allowed. Once an identity is known, a start
            // with different ids throws.
            if (TurnId is not null && (TurnId != started.TurnId || ThreadId != started.ThreadId)) throw new InvalidDataException("The runtime changed turn identity during a submission.");
            Volatile.Write(ref nativeIdentity, new SessionSubmissionAcknowledgement(started.ThreadId, started.TurnId));
            await AcceptAsync().ConfigureAwait(false);
        }
        if (item is not Taldenix.Inference.Connect.LLM.LlmAgentTurnCompletedEvent completed) return null;
        // The ids are checked only when a start was seen first. A completion without a prior start
        // is mapped unchecked.
        if (TurnId is not null && (TurnId != completed.TurnId || ThreadId != completed.ThreadId)) throw new InvalidDataException("The runtime completed a different turn.");
        // Interrupted maps to Cancelled, and any status outside the three listed throws.
        return completed.Status switch
        {
            Taldenix.Inference.Connect.LLM.LlmAgentTurnStatus.Completed => InputRunOutcome.Completed,
            Taldenix.Inference.Connect.LLM.LlmAgentTurnStatus.Interrupted => InputRunOutcome.Cancelled,
            Taldenix.Inference.Connect.LLM.LlmAgentTurnStatus.Failed => InputRunOutcome.Failed,
            _ => throw new InvalidDataException("Unknown runtime turn outcome.")
        };
    }
}

/// <summary>Binds the host's active run so that provider tool requests resolve against it; a lease releases only the run it entered.</summary>
internal sealed class AgentToolRunBinding
{
    private AgentRunOptions? current;
    /// <summary>
    /// This set holds the call ids recorded during the current run. Comparison is ordinal, and the
    /// set is cleared on each Enter.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> hostCalls = new(StringComparer.Ordinal);

    internal void RecordHostCall(string callId) => hostCalls.TryAdd(callId, true);
    internal bool IsHostCall(string callId) => hostCalls.ContainsKey(callId);

    internal AgentRunOptions Current => Volatile.Read(ref current) ?? throw new InvalidOperationException("The provider requested a host tool outside an active run.");

    internal IDisposable Enter(AgentRunOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.RunId == Guid.Empty) throw new ArgumentException("A run requires a nonempty identity.", nameof(options));
        // The run is installed only when the slot is empty. A second Enter throws and leaves the
        // existing run in place.
        if (Interlocked.CompareExchange(ref current, options, null) is not null) throw new InvalidOperationException("The provider session already has an active run.");
        // The set is cleared only after this run has won the slot, so a rejected Enter leaves the
        // active run's calls intact.
        hostCalls.Clear();
        return new Lease(this, options);
    }

    private sealed class Lease(AgentToolRunBinding owner, AgentRunOptions options) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            // The first Dispose clears the slot only if it still holds this lease's options. A
            // stale lease cannot release a later run, and repeated Dispose calls do nothing.
            if (Interlocked.Exchange(ref disposed, 1) is 0) Interlocked.CompareExchange(ref owner.current, null, options);
        }
    }
}

/// <summary>The verified environment recorded when a conversation is saved. Model reasoning, the maximum context window, and rich terminal rendering are deliberately absent; each is resolved from the current process instead of being replaced by obligatory conversation state.</summary>
public sealed record SessionFacts(string ModelId, string WorkingDirectory, IReadOnlyList<string> Directories, PermissionMode Mode)
{
    /// <summary>
    /// Defaults to an empty list when not initialized.
    /// </summary>
    public IReadOnlyList<string> ReadDirectories { get; init; } = [];
    public bool WorkingDirectoryReadOnly { get; init; }
}
