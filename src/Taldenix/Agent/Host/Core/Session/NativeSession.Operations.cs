/*
 * Holds the operation-facing parts of the session: small records that capture a session's identity
 * and a prepared model binding, an Operation wrapper that owns a linked cancellation source, and
 * the steering, transcript, context and compaction helpers. Every read or change of shared session
 * state here runs inside guard.EnterScope(), and awaits happen outside it. Steering is admitted
 * through SteeringRefusalUnderLock and tracked in the active SteeringRun's Pending list until
 * CloseSteeringAsync detaches the run and waits for those admissions to settle.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class NativeSession : IAgentSession, IChangeNotifier, IAsyncDisposable, IAgentHost
{
    internal static readonly TimeSpan LiveInterval = TimeSpan.FromMilliseconds(50);

    private sealed record RuntimeIdentity(
        ConversationOwner Owner,
        ConversationKind Kind,
        Guid ProjectId,
        string Title,
        ModelSelection Model,
        PermissionMode Mode)
    {
        /// <summary>
        /// Throws on a null session; the conversation owner is built from the stored session's Id.
        /// </summary>
        internal static RuntimeIdentity ForSession(StoredSession identity)
        {
            ArgumentNullException.ThrowIfNull(identity);
            return new(
                new ConversationOwner(identity.Id),
                identity.Kind,
                identity.ProjectId,
                identity.Title,
                identity.Model,
                identity.Mode);
        }
    }

    /// <summary>
    /// The cancellation source is linked to the caller's token, so cancelling either one cancels
    /// the operation; Settled runs its continuations asynchronously so completing it does not run
    /// waiters inline.
    /// </summary>
    private sealed class Operation(bool policySensitive, CancellationToken token)
    {
        public bool PolicySensitive { get; } = policySensitive;
        public CancellationTokenSource Cancellation { get; } = CancellationTokenSource.CreateLinkedTokenSource(token);
        public TaskCompletionSource Settled { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task? CancellationCallbacks { get; private set; }
        public bool Completing { get; set; }

        /// <summary>
        /// Once Completing is set, no new cancellation is started and any earlier cancellation task
        /// is returned; otherwise CancelAsync runs once and every later call gets that same task.
        /// </summary>
        public Task RequestCancellation() => !Completing
            ? CancellationCallbacks ?? (CancellationCallbacks = Cancellation.CancelAsync())
            : CancellationCallbacks ?? Task.CompletedTask;
    }

    private sealed record PreparedBinding(
        ModelSelection Model,
        Guid? ExecutionContextId,
        FileScopeSnapshot Files,
        LlmProviderCapabilities Capabilities,
        LlmAgentCapabilities AgentCapabilities);

    private sealed record IdleModelPreparation(
        ModelSelection Model,
        long Revision,
        Operation Operation,
        LlmProviderCapabilities Capabilities = null!,
        ExecutionPolicy Policy = null!);

    internal sealed partial class OperationSuspension(NativeSession owner, Task accepted) : IDisposable
    {
        private NativeSession? owner = owner;
        private Task accepted = accepted;
        private bool disposed;
        internal bool ProviderTurnObserved { get; set; }

        /// <summary>
        /// Validates under the owner's lock both before and after waiting for the accepted task,
        /// because the session state can change while the await is pending.
        /// </summary>
        internal async Task WaitForDrainAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (owner!.guard.EnterScope())
                ValidateUnderLock();
            await accepted.WaitAsync(cancellationToken).ConfigureAwait(false);
            using (owner!.guard.EnterScope())
                ValidateUnderLock();
        }
    }

    internal bool CanSteerAttachments
    {
        get
        {
            using var scope = guard.EnterScope();
            // When no refusal is returned, run is known to be non-null, so its attachment support
            // can be read safely.
            return SteeringRefusalUnderLock(out var run, out _) is null
                   && run.Capabilities.SupportsSteeringAttachments == InferenceSupport.Supported;
        }
    }

    internal SteeringAdmission? AdmitSteering(out SteerResult? refusal, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var _ = guard.EnterScope();
        refusal = SteeringRefusalUnderLock(out var run, out var turnId);
        if (refusal is not null)
            return null;
        // The admission is added to Pending under the same lock as the check, so
        // CloseSteeringAsync cannot detach the run between the check and the registration without
        // waiting on this admission.
        SteeringAdmission admission = new(this, turnId!, cancellationToken);
        run!.Pending.Add(admission);
        return admission;
    }

    /// <summary>
    /// Checks run in order, so a suspended session reports suspension even if it is also idle;
    /// turnId is set only when every check passes.
    /// </summary>
    private SteerResult? SteeringRefusalUnderLock(out SteeringRun? run, out string? turnId)
    {
        run = steeringRun;
        turnId = null;
        if (operationSuspension is not null)
            return new(SteerStatus.Unavailable, "Session operations are suspended. Retry after operations resume.");
        if (disposal is not null || !Busy || currentRun is null)
            return new(SteerStatus.Unavailable, null);
        if (run is null)
            return new(SteerStatus.Unsupported, "The active execution does not expose provider steering.");
        if (run.Cancellation.IsCancellationRequested)
            return new(SteerStatus.Unavailable, "The captured run is stopping.");
        if (run.Capabilities.SupportsSteering == InferenceSupport.Unsupported)
            return new(SteerStatus.Unsupported, "The selected provider does not support steering.");
        // The run must belong to the current run and carry an acknowledged turn whose thread
        // matches the run's session thread.
        if (run.Id != currentRun.RunId
            || run.Submission.NativeIdentity is not { LlmTurnId: { } acknowledgedTurnId, LlmThreadId: { } threadId }
            || threadId != run.Session.ThreadId)
            return new(SteerStatus.Unavailable, "The runtime has not acknowledged a steerable turn.");
        turnId = acknowledgedTurnId;
        return null;
    }

    /// <summary>
    /// A runId that no longer matches the current steering run is ignored.
    /// </summary>
    private async Task CloseSteeringAsync(Guid runId)
    {
        Task[] settlements;
        using (guard.EnterScope())
        {
            var run = steeringRun;
            if (run is null || run.Id != runId)
                return;
            // Clearing steeringRun under the lock makes later admissions refuse as Unsupported;
            // the settlement wait happens after the lock is released.
            steeringRun = null;
            settlements = [.. run.Pending.Select(admission => admission.Settled)];
        }
        await Task.WhenAll(settlements).ConfigureAwait(false);
    }

    public ConversationTranscriptSnapshot CaptureTranscript()
    {
        using var _ = guard.EnterScope();
        // Each capture increments the publication sequence, so consecutive snapshots can be
        // ordered; shown is copied into a new read-only array.
        return new(
            transcriptRuntimeId,
            currentRun?.RunId,
            ++transcriptPublicationSequence,
            Array.AsReadOnly(shown.ToArray()),
            shownOffset,
            Busy,
            streamingReply.ToString(),
            liveReasoning.ToString(),
            writingTool.Length > 0 ? writingTool : liveProgress,
            activeResponseId);
    }

    private void PublishContextUnderLock(LlmAgentContextStatus status)
    {
        // The current run's route wins over the prepared binding's route; with neither, the status
        // is dropped.
        ModelRoute? route = currentRun?.Model.Route ?? preparedBinding?.Model.Route;
        // A status for another model or with invalid numbers is ignored and the previous reading
        // stays, e.g. MaxContextTokens of 0 or UsedContextTokens of -1.
        if (route is null || route.ModelId != status.ModelId
                          || status is { UsedContextTokens: < 0 } or { MaxContextTokens: <= 0 } or { AvailableInputTokens: < 0 } or { ReservedOutputTokens: < 0 })
            return;

        contextStatus = status;
        contextReading = new(
            route,
            executionContext?.Id,
            contextGeneration,
            status.ContextRevision,
            status.UsedContextTokens,
            status.MaxContextTokens,
            status.AvailableInputTokens,
            status.ReservedOutputTokens,
            Inference.InferenceMirror.ToSdk(status.Source),
            DateTimeOffset.UtcNow,
            ContextReadingState.Ready);
    }

    private SessionCompactionResult CompactionResult(SessionCompactionStatus status, string? diagnostic, Guid? preparedOperationId)
    {
        using var _ = guard.EnterScope();
        // ErrorMessage changes only for a prepared operation that ended Failed or Undetermined;
        // other results leave it as it was.
        if (preparedOperationId is not null
            && (status == SessionCompactionStatus.Failed || status == SessionCompactionStatus.Undetermined))
            ErrorMessage = diagnostic;
        return new(status, preparedOperationId, executionContext?.Id, diagnostic);
    }

    private Task EmitNoticeAsync(string notice)
        => AddAsync("notice", notice, CancellationToken.None, null, default(Guid?), null, null, null);

    internal static BackgroundOutputRead BackgroundOutputUnavailable(string diagnostic)
        => new(BackgroundOutputStatus.Unavailable, default, BackgroundOutputChannel.Combined, null, null, false, diagnostic);
}
