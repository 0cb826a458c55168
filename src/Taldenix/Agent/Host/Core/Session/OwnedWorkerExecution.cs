/*
 * Holds the state of one worker run: its identity, cancellation, a settlement promise, a
 * one-holder finalization lock and several outcome fields. Runtime and FinishResponse are read and
 * written atomically so other threads see current values, while the remaining outcome properties
 * are plain setters. Wake and WaitForWakeAsync form a single-reader signal that merges repeated
 * wakeups into one.
 */
namespace Taldenix.Agent.Host.Core.Session;


internal sealed class OwnedWorkerExecution
{
    private readonly System.Threading.Channels.Channel<bool> inbox;
    private NativeSession? runtime;
    private string? finishResponse;

    public OwnedWorkerExecution(StoredSession worker, Guid runId)
    {
        Worker = worker;
        RunId = runId;
        // Capacity one with DropWrite means three Wake calls before a read leave one item, so the
        // waiter resumes once.
        inbox = System.Threading.Channels.Channel.CreateBounded<bool>(new System.Threading.Channels.BoundedChannelOptions(1)
        {
            SingleReader = true,
            FullMode = System.Threading.Channels.BoundedChannelFullMode.DropWrite
        });
    }

    internal StoredSession Worker { get; }
    internal Guid RunId { get; }
    internal IReadOnlyList<StoredPromptClaim> CommunicationClaims { get; init; } = [];
    internal WorkerCancellation Cancellation { get; } = new();
    /// <summary>
    /// Awaiters' continuations run asynchronously rather than on the thread that completes the run.
    /// </summary>
    internal TaskCompletionSource<StoredSession> Settled { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal SemaphoreSlim Finalization { get; } = new(1, 1);

    internal NativeSession? Runtime
    {
        get => Volatile.Read(ref runtime);
        set => Volatile.Write(ref runtime, value);
    }

    internal string? FinishResponse => Volatile.Read(ref finishResponse);

    /// <summary>
    /// Only the first caller stores its response and gets true; later calls return false and leave
    /// the first response in place.
    /// </summary>
    internal bool RequestFinish(string response)
        => Interlocked.CompareExchange(ref finishResponse, response, null) is null;

    internal SessionRunResult? Result { get; set; }
    internal WorkerCompletion? Completion { get; set; }
    internal StoredSession? Committed { get; set; }
    internal Exception? Failure { get; set; }
    internal bool Closing { get; set; }
    internal bool CompletionObserved { get; set; }
    internal bool TurnSettleAttempted { get; set; }

    // Bounded and dropping extra wakeups. The inbox carries only "look again",
    // not control state.
    internal void Wake()
        => _ = inbox.Writer.TryWrite(true);

    internal async Task WaitForWakeAsync(CancellationToken cancellationToken)
        => await inbox.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
}
