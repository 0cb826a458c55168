/*
 * Runs four storage operations, each inside one database transaction: recording a human question,
 * closing one, claiming finished tool batches for a turn, and archiving or unarchiving a chat.
 * Asking wraps AskHumanCoreAsync in a serializable transaction opened on the context's raw
 * connection, with a reservation row inserted before it and removed after it. Closing loads the
 * question, its session and the locked queue. When a run id is given, it checks and settles that
 * run, closes its model transcript and binds the answer to the model's single tool call. It then
 * closes other open questions, queues a continuation and records a completed execution run before
 * saving and committing. Claiming walks unclaimed completed batches through QueueTransactionAsync,
 * and archiving refuses while live workers archived from the chat remain.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;

using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Invocation = Taldenix.Agent.Sdk.InvocationId;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore :
    ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Argument checks all run before any context or connection is created, so a bad id, invocation
    /// id or plugin id throws without touching the database.
    /// </summary>
    public async Task<HumanQuestionResult> AskHumanAsync(
        Guid sessionId, Guid runId, string invocationId,
        string pluginId, JsonElement payload, Guid? relatedQuestionId,
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        // An empty session id throws ArgumentOutOfRangeException carrying the parameter name; the
        // run id and invocation id go through their own validators on the next lines.
        ArgumentOutOfRangeException.ThrowIfEqual(
            sessionId, Guid.Empty, nameof(sessionId));
        SessionRowCodec.ValidateId(runId);
        Invocation.Validate(invocationId, nameof(invocationId));
        // The whitespace check runs first, so null or blank plugin ids fail with ArgumentException
        // before the plugin identity rules are applied.
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        Plugins.PluginIdentity.ValidateId(pluginId);
        await using var data = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        // The context's own connection is opened explicitly so that the raw reservation commands
        // and EF's later work share one connection and one transaction.
        await using var connection = data.Database.GetDbConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Serializable isolation makes the reservation, the question reads and the question writes
        // behave as one step against other transactions until the commit below.
        await using var transaction =
            await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken)
                .ConfigureAwait(false);
        // A reservation row is written on the raw connection before EF joins the transaction, and
        // removed before commit. Both happen inside the one serializable transaction, so the
        // reservation never outlives the ask.
        var reservation = Guid.NewGuid();
        await InsertQuestionReservationAsync(
            connection, transaction, reservation, now, cancellationToken);
        // EF is attached to the already open transaction, so the question writes commit or roll
        // back together with the reservation.
        await using var outerTransaction = await data.Database
            .UseTransactionAsync(transaction, cancellationToken).ConfigureAwait(false);
        // AskHumanCoreAsync does the actual question work on the context now enlisted in the
        // transaction. Its result is returned unchanged after the reservation is removed and the
        // transaction commits. If it throws, the commit is skipped, and disposing the transaction
        // rolls everything back, reservation included.
        var result = await AskHumanCoreAsync(
            data, sessionId, runId, invocationId, pluginId, payload,
            relatedQuestionId, now, cancellationToken).ConfigureAwait(false);
        // The reservation is removed while the transaction is still open, so a committed ask
        // leaves no reservation row behind.
        await DisposeQuestionReservationAsync(
            connection, transaction, reservation, cancellationToken);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Takes one serializable transaction from question lookup through snapshot. A missing
    /// question, session or queue throws KeyNotFoundException. A run that fails its ownership
    /// checks throws PluginExecutionFault. An outcome that breaks the content rules throws
    /// InvalidOperationException. Nothing is committed until every step below has succeeded.
    /// </summary>
    public async Task<StoredQueueChange<HumanQuestionResult>>
        CloseHumanQuestionAsync(
        Guid questionId, string pluginId, HumanQuestionOutcome outcome,
        Guid? runningRunId, TimeSpan? relatedQuestionTimeout, DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        // An empty question id throws ArgumentOutOfRangeException before any context is created.
        ArgumentOutOfRangeException.ThrowIfEqual(
            questionId, Guid.Empty, nameof(questionId));
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(outcome);
        await using var data = await contexts.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        // Serializable isolation keeps the question, session, run and queue rows read below
        // consistent with the writes made from them until commit.
        await using var transaction = await data.Database.BeginTransactionAsync(
            IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        var question = await OwnedQuestionAsync(
            data, questionId, "The human question does not exist.", cancellationToken)
            .ConfigureAwait(false);
        // The session is found by the question's own SessionId, so the session, queue and agency
        // checks that follow all refer to the conversation that owns the question.
        var session = await data.Sessions.SingleOrDefaultAsync(
            row => row.Id == question.SessionId, cancellationToken)
            .ConfigureAwait(false) ?? throw new KeyNotFoundException(
                "The conversation does not exist.");
        // The queue is locked through the primary owner for the question's session. A missing
        // queue is reported as a missing conversation.
        var queue = await QueueLockAsync(data, question.SessionId,
            OwnerKind.PrimaryAssistant, question.SessionId, cancellationToken)
            .ConfigureAwait(false) ?? throw new KeyNotFoundException(
            "The conversation does not exist.");
        // True only for an archived primary-assistant session; a worker or compaction session
        // never counts as archived here. It blocks run-bound closes further down and stops the
        // continuation from being queued unless the outcome is a dispatch.
        var archivedForQuestion = session.OwnerKind ==
            OwnerKind.PrimaryAssistant.Value && session.Archived;
        await SessionRowCodec.ValidateAgencyAsync(data,
            new ConversationOwner(question.SessionId), "question",
            true, cancellationToken).ConfigureAwait(false);
        // Stays default unless the model branch below canonicalises the tool call's arguments. For
        // a dispatch, or a question without a model correlation, later transforms receive a clone
        // of this default value.
        JsonElement claimedRequest = default;
        // Every run, transcript and model tool call check in this block happens only when a
        // running run id is supplied; without one, the close goes straight to the queue and
        // bookkeeping steps.
        if (runningRunId is not null)
        {
            // Both rows are keyed by the same run id. The Runs row carries state, turn, plugin and
            // attempt and is later passed to CompleteRunningCallerAsync. The ExecutionRuns row,
            // read without tracking, supplies the owner kind and owner id compared with the
            // session.
            var caller = await data.Runs.SingleOrDefaultAsync(row =>
                row.Id == runningRunId, cancellationToken).ConfigureAwait(false);
            var identity = await data.ExecutionRuns.AsNoTracking()
                .SingleOrDefaultAsync(row => row.Id == runningRunId,
                    cancellationToken).ConfigureAwait(false);
            // State is null when no Runs row exists; that case already fails the first part of the
            // check below.
            var state = caller is null
                ? null : (AgentRunState?)caller.State;
            // Only a run that is still starting, running or waiting may close the question. It
            // must also belong to this session, be on the queue's current turn, and come from the
            // same plugin, compared ordinally.
            if (identity is null || caller is null ||
                state is not (
                    AgentRunState.Starting
                        or AgentRunState.Running or AgentRunState.Waiting) ||
                identity.OwnerKind != session.OwnerKind ||
                identity.OwnerId != session.Id ||
                caller.TurnId != queue.Session.CurrentTurnId ||
                !string.Equals(caller.PluginId, pluginId, StringComparison.Ordinal))
                throw new PluginExecutionFault(PluginExecutionFaultKind.Protocol,
                    "That tool run no longer owns the question.");
            // The row is mapped to the domain caller so AssertSameCaller can compare it with the
            // question's correlation kind and external id.
            var running = ToDomainCaller(caller);
            try
            {
                // Any failure of the caller check is reported as a protocol fault, so the caller
                // sees one consistent error kind.
                Taldenix.Agent.Host.Core.Agency.AgentDomain.AssertSameCaller(running,
                    new(ToDomainKind(question.CorrelationKind),
                        question.CorrelationExternalId));
            }
            catch
            {
                // The original exception is not attached, so only this protocol message reaches
                // the caller.
                throw new PluginExecutionFault(PluginExecutionFaultKind.Protocol,
                    "That tool run may not resolve the question.");
            }
            // This check comes after the ownership checks, so a run that does not own the question
            // gets the ownership fault even when the session is archived.
            if (archivedForQuestion)
                throw new PluginExecutionFault(
                    PluginExecutionFaultKind.Protocol,
                    "The completed archived question is unavailable.");
            // Other unresolved questions in the session are counted only when completing. Dispatch
            // passes zero.
            var remaining = outcome is CompleteHumanQuestionOutcome
                ? await data.HumanQuestions.CountAsync(row =>
                    row.SessionId == question.SessionId &&
                    row.Id != questionId && !row.Resolved, cancellationToken)
                    .ConfigureAwait(false)
                : 0;
            // state has a value here because a null state already threw above. TerminalSettlement
            // receives that state, the run's attempt index, the count of other unresolved
            // questions and whether this is a completion, and returns the state the run moves to.
            var settlement = Taldenix.Agent.Host.Core.Agency
                .AgentDomain.TerminalSettlement(
                    state.Value, true, caller.AttemptIndex, remaining,
                    outcome is CompleteHumanQuestionOutcome);
            // A waiting call that is not a model question resumes running while other questions
            // stay open. Its input is kept so it can continue.
            var originalRetryingCall = !ModelQuestion(
                question.CorrelationKind) && state ==
                    AgentRunState.Waiting && settlement.State ==
                    AgentRunState.Running && remaining > 0;
            // Any non-empty run id settles the caller directly. An empty run id takes the other
            // branch, which also handles the model transcript and asks CompleteRunningCallerAsync
            // to resume the model call when the settlement stays Running.
            if (runningRunId != Guid.Empty)
                await CompleteRunningCallerAsync(data, caller, settlement,
                    keepInput: originalRetryingCall, cancellationToken)
                    .ConfigureAwait(false);
            else
            {
                var transcript = default(ModelTranscriptRow);
                // A transcript is required only for model-correlated questions. For any other kind
                // it stays null, and the transcript closing further down is skipped.
                if (ModelQuestion(question.CorrelationKind))
                {
                    transcript = await data.ModelTranscripts.SingleOrDefaultAsync(
                        row => row.ModelCallId == question.ModelCallId,
                        cancellationToken).ConfigureAwait(false);
                    if (transcript is null)
                        throw new PluginExecutionFault(
                            PluginExecutionFaultKind.Protocol,
                            "That tool call has no pending transcript.");
                }
                await CompleteRunningCallerAsync(data, caller, settlement,
                    keepInput: originalRetryingCall,
                    resumeModelCall:
                    settlement.State == AgentRunState.Running,
                    cancellationToken).ConfigureAwait(false);
                // When the settlement leaves the run not running, the pending model transcript and
                // its current attempt are closed together. They become cancelled or faulted, with
                // matching times and message.
                if (settlement.State != AgentRunState.Running &&
                    transcript is not null)
                {
                    // The attempt row is the one matching the transcript's CurrentAttempt. The
                    // pair becomes Cancelled when the run state is Cancelled or
                    // RunningRecovery.Cancels reports cancellation for a confirmed dropped
                    // runtime. Otherwise both become Faulted.
                    var attempt = await data.ModelTranscriptAttempts.SingleAsync(row =>
                        row.ModelCallId == transcript.ModelCallId &&
                        row.Attempt == transcript.CurrentAttempt,
                        cancellationToken).ConfigureAwait(false);
                    (transcript.State, attempt.State) =
                        (state == AgentRunState.Cancelled ||
                            RunningRecovery.Cancels(droppedRuntime:
                                Taldenix.Agent.Host.Core.Plugins.PluginStopOutcome
                                    .ConfirmedDropped))
                            ? (AgentRunState.Cancelled, ModelAttemptState.Cancelled)
                            : (AgentRunState.Faulted, ModelAttemptState.Faulted);
                    // Transcript and attempt receive the same completion time, duration and error
                    // message, so the two rows describe the same ending.
                    transcript.CompletedAt = now;
                    // Duration is whole milliseconds from creation to now, with checked
                    // conversion. For example, 2.5 seconds gives 2500.
                    transcript.DurationMs = checked((long)(now -
                        transcript.CreatedAt).TotalMilliseconds);
                    transcript.ErrorMessage =
                        "The asynchronous tool call completed without execution authority.";
                    attempt.CompletedAt = now;
                    attempt.DurationMs = transcript.DurationMs;
                    attempt.ErrorMessage = transcript.ErrorMessage;
                    // This save happens inside the serializable transaction, so a later failure in
                    // this method still rolls back the closed transcript and attempt.
                    await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            // Only non-dispatch outcomes on a Model-correlated question enter here, so the answer
            // gets bound to the model's tool call and the current attempt's settlement is frozen.
            if (outcome is not DispatchHumanQuestionOutcome &&
                question.CorrelationKind ==
                    Taldenix.Agent.Host.Core.Agency.AgentCorrelationKind.Model.Value)
            {
                // Take(2) is enough to tell "exactly one call" from "more than one" without
                // reading them all.
                var canonical = await data.ModelToolCalls.AsNoTracking()
                    .Where(row => row.ModelCallId == question.ModelCallId)
                    .OrderBy(row => row.ItemIndex)
                    .Select(row => new {
                        row.CallId, row.Name, row.ArgumentsJson,
                        row.DecodeFailureMessage, row.Kind })
                    .Take(2).ToArrayAsync(cancellationToken).ConfigureAwait(false);
                // The question must trace back to a single decoded function call whose arguments
                // canonicalise. That canonical request is what the answer is bound to.
                if (canonical.Length != 1 || canonical[0].Kind != "FunctionCall" ||
                    canonical[0].DecodeFailureMessage is not null ||
                    canonical[0].ArgumentsJson is not { } argumentJson ||
                    !Taldenix.Agent.Host.Core.Plugins.JsonObject.TryCanonicalize(
                        JsonDocument.Parse(argumentJson).RootElement, out claimedRequest))
                    throw new PluginExecutionFault(PluginExecutionFaultKind.Protocol,
                        "That tool run does not own the question.");
                // This tracked row is the canonical call found above, identified by model call and
                // call id. Its completion fields are written in the following steps.
                var call = await data.ModelToolCalls.SingleAsync(row => row.ModelCallId ==
                    question.ModelCallId && row.CallId == canonical[0].CallId,
                    cancellationToken).ConfigureAwait(false);
                // One set of evidence bytes, built from the outcome and now, is reused for the
                // completion, the stored evidence and the frozen settlement, so all three carry
                // the same evidence.
                byte[] completionEvidence =
                    Taldenix.Agent.Host.Core.Turn.PluginResultEvidence
                        .CompletionEvidenceBytes(outcome, now);
                Taldenix.Agent.Host.Core.Management.ManagedToolCompletion completion;
                try
                {
                    // A completion is built from a clone of the canonical request and a structured
                    // clone of the answer. An outcome of an unknown type throws
                    // InvalidOperationException. The catch below turns that, like any other
                    // failure here, into a BadResult fault.
                    completion = call.Completion = outcome switch
                    {
                        CompleteHumanQuestionOutcome complete =>
                            Taldenix.Agent.Host.Core.Management.ManagedToolCompletion
                                .Completed(
                                    Taldenix.Agent.Host.Core.Management.CompletionOrigin
                                        .Local,
                                    completionEvidence,
                                    HumanQuestionPluginWire.TransformCompleteStructured(
                                            invocationId: null, questionId,
                                            Taldenix.Agent.Host.Core.Plugins.JsonObject.Clone(
                                                claimedRequest),
                                            Taldenix.Agent.Host.Core.Turn.JsonElement.CloneStructured(
                                                complete.Answer),
                                            now)
                                        .Result),
                        DispatchHumanQuestionOutcome =>
                            Taldenix.Agent.Host.Core.Management
                                .ManagedToolCompletion.StartedAsync(completionEvidence),
                        _ => throw new InvalidOperationException(
                            "The resolution outcome is unknown.")
                    };
                }
                catch (Exception error) when (error is not DbException and
                    not OperationCanceledException and not ObjectDisposedException)
                {
                    // Database errors, cancellation and disposal are excluded by the filter and
                    // propagate unchanged. Every other failure is wrapped with the original
                    // exception as its inner error.
                    throw new PluginExecutionFault(
                        PluginExecutionFaultKind.BadResult,
                        "The plugin returned a result that cannot be persisted.",
                        error);
                }
                call.CompletionOrigin =
                    Taldenix.Agent.Host.Core.Management.CompletionOrigin.Local
                        .Value;
                call.CompletionEvidence = completionEvidence;
                // The evidence kind is taken from the completion's own outcome, so the stored kind
                // always matches the completion object that was assigned.
                call.CompletionEvidenceKind =
                    completion.Outcome.EvidenceKind;
                // Only a completed answer has result JSON to digest. Dispatch stores no digest.
                var digest = outcome is CompleteHumanQuestionOutcome
                    ? Sha256(Taldenix.Agent.Host.Core.Plugins.JsonElement
                        .Canonicalize(call.CompletionJson!))
                    : null;
                // The attempt is the transcript's CurrentAttempt for this model call. Its number
                // is narrowed to int with checked arithmetic when freezing, so a value beyond int
                // range throws OverflowException.
                var attemptRow = await data.ModelTranscriptAttempts.SingleAsync(row =>
                    row.ModelCallId == question.ModelCallId && row.Attempt ==
                        checked(data.ModelTranscripts.Single(transcript =>
                            transcript.ModelCallId == question.ModelCallId)
                            .CurrentAttempt),
                    cancellationToken).ConfigureAwait(false);
                // Worker and compaction sessions settle as a worker session actor; every other
                // owner kind settles as a primary session actor.
                var actor = session.OwnerKind == OwnerKind.WorkerAssistant.Value ||
                    session.OwnerKind == OwnerKind.CompactionAssistant.Value
                    ? ModelSettlementActor.WorkerSession(session.Id)
                    : ModelSettlementActor.PrimarySession(session.Id);
                // Settlement is frozen for the current attempt. Any outcome other than success
                // means a newer response took over the call.
                if (await FreezeModelSettlementAsync(data, new(actor),
                    new(question.ModelCallId, checked((int)attemptRow.Attempt)), now,
                    new(ModelAttemptState.Completed, checked((int)call.ItemIndex),
                        call.CallId, Taldenix.Agent.Host.Core.Management.CompletionOrigin.Local,
                        Taldenix.Agent.Host.Core.Turn.PluginResultEvidence
                            .CompletionEvidenceKind, completionEvidence,
                        canonical[0].Name, canonical[0].ArgumentsJson!, digest,
                        false),
                    cancellationToken).ConfigureAwait(false) is not ModelResponseSuccess)
                    throw new PluginExecutionFault(
                        PluginExecutionFaultKind.Protocol,
                        "That tool call was superseded.");
            }
        }
        // A completed answer continues the turn unless it closes a timed-out related question.
        var continuation = outcome is CompleteHumanQuestionOutcome &&
            !relatedQuestionTimeout.HasValue;
        // Reads only the kind of the queue's first input by position. The result is null when the
        // queue is empty, and then neither the resume guard nor kept priority applies.
        var existing = await data.QueueInputs.AsNoTracking()
            .Where(row => row.OwnerKind == queue.Session.OwnerKind
                && row.OwnerId == queue.Session.OwnerId)
            .OrderBy(row => row.Position)
            .Select(row => (byte?)row.Kind).FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        // A dispatch may not be queued behind a resume that already heads the queue.
        if (existing == (byte?)QueueInputKind.Resume &&
            outcome is DispatchHumanQuestionOutcome)
            throw new InvalidOperationException(
                "A question cannot dispatch onto an existing response queue.");
        // When a resume heads the queue, the queue's current user-input priority is kept; this
        // requires UserInputPriority to have a value, or .Value throws. In every other case
        // keepPriority is false.
        var keepPriority = existing == (byte?)QueueInputKind.Resume
            ? queue.Session.UserInputPriority!.Value : false;
        // Each piece of the answer's content becomes one transform bound to the claimed request. A
        // dispatch produces an empty list, which the count check below accepts because it expects
        // zero.
        var completed = outcome is CompleteHumanQuestionOutcome completeOutcome
            ? completeOutcome.Answer.Content.Select(parsed =>
                HumanQuestionPluginWire.TransformCompleteStructured(
                    invocationId: null, questionId,
                    Taldenix.Agent.Host.Core.Plugins.JsonObject.Clone(
                        claimedRequest),
                    parsed, now)).ToList()
            : [];
        // Completion without a timeout must yield exactly one answered transform; every other case
        // must yield none.
        if (completed.Count(transform => transform.Result.Answer is not null) !=
                (relatedQuestionTimeout.HasValue
                    ? 0 : outcome is CompleteHumanQuestionOutcome
                        ? 1 : 0))
            throw new InvalidOperationException(
                "The complete outcome did not produce the exact close content.");
        // For dispatch, and for a completion that closes a timed-out related question, resolved
        // stays default, so answered below is null and timestamps fall back to now.
        var resolved = outcome is CompleteHumanQuestionOutcome finalCompleted &&
            !relatedQuestionTimeout.HasValue
            ? completed.Single(transform =>
                transform.Result.Answer is not null)
            : default;
        // Complete outcomes are labelled "human". Every other outcome, dispatch included, is
        // labelled "timeout", and that label goes into the resolution content and the execution
        // run.
        var source = outcome is CompleteHumanQuestionOutcome closedCompleted
            ? "human" : "timeout";
        var answered = resolved.Result.Answer;
        if (outcome is CompleteHumanQuestionOutcome)
        {
            // Only a completion marks the question resolved. When it continues the turn,
            // Continuation is set to the question row itself. Its related id is kept only when a
            // timeout was given. Every other outcome clears the related id.
            question.Resolved = true;
            question.Continuation = continuation ? question : null;
            question.RelatedQuestionId = relatedQuestionTimeout is null ?
                null : question.RelatedQuestionId;
        }
        else question.RelatedQuestionId = null;
        // The resolution time is the answer's creation time when one exists, otherwise now; wall
        // seconds are then computed from creation to that time.
        question.ResolvedAt = answered?.CreatedAt ?? now;
        if (outcome is CompleteHumanQuestionOutcome)
            question.WallSeconds = HumanQuestionPluginWire.WholeElapsedSeconds(
                question.CreatedAt, question.ResolvedAt.Value);
        // Counts the related open questions closed. With dispatch, the first one gets a neutral
        // lifecycle outcome and the rest are aborted.
        var sent = 0;
        // Other unresolved questions in the same session are closed only for a timeout close or a
        // dispatch, oldest first, so the first row visited is the one that can receive the neutral
        // outcome.
        if (relatedQuestionTimeout is not null ||
            outcome is DispatchHumanQuestionOutcome)
            foreach (var row in await data.HumanQuestions.AsNoTracking()
                .Where(row => row.SessionId == question.SessionId &&
                    row.Id != question.Id && !row.Resolved)
                .OrderBy(row => row.CreatedAt)
                .ToListAsync(cancellationToken).ConfigureAwait(false))
            {
                var parsedRelated =
                    Taldenix.Agent.Host.Core.Plugins.HumanQuestion
                        .HumanQuestionPlugin.ParseInput(row.Input);
                // Each open question must still carry the id it was created with; a parsed input
                // without one stops the whole close.
                if (parsedRelated.Id is not { } relatedId)
                    throw new InvalidOperationException(
                        "The parsed open question lacks its original identifier.");
                // Elapsed time is measured to now, not to the closed question's resolution time,
                // so each related question reports its own open duration.
                var wallSeconds = HumanQuestionPluginWire.WholeElapsedSeconds(
                    row.CreatedAt, now);
                Taldenix.Agent.Host.Core.Management.PluginResultEnvelope related;
                try
                {
                    // The first question visited under a dispatch gets LifecycleOutcome.None;
                    // every later one, and every one under a timeout close, gets Aborted. Any
                    // formatting failure becomes a BadResult fault without the original exception.
                    related = Taldenix.Agent.Host.Core.Plugins.HumanQuestion
                        .HumanQuestionPlugin.FormatLifecycleContent(
                            relatedId,
                            sent == 0 && outcome is
                                DispatchHumanQuestionOutcome
                                ? Taldenix.Agent.Host.Core.Plugins.HumanQuestion
                                    .HumanQuestionPlugin.LifecycleOutcome.None
                                : Taldenix.Agent.Host.Core.Plugins.HumanQuestion
                                    .HumanQuestionPlugin.LifecycleOutcome
                                    .Aborted,
                            wallSeconds);
                }
                catch
                {
                    throw new PluginExecutionFault(
                        PluginExecutionFaultKind.BadResult,
                        "A lifecycle event returned an invalid result.");
                }
                // Each lifecycle result must fit the host-owned envelope budget before it is
                // stored.
                if (Taldenix.Agent.Host.Core.Management.PluginResult.Byte(
                        related.Value) > Taldenix.Agent.Host.Core.Relay.RelayPolicy.MaximumHostOwnedEnvelopeBytes)
                    throw new PluginExecutionFault(
                        PluginExecutionFaultKind.BadResult,
                        "A lifecycle result exceeded an output budget.");
                // The aborted form of the question's input is stored as a new option change for
                // that question.
                var transform =
                    Taldenix.Agent.Host.Core.Plugins.HumanQuestion
                        .HumanQuestionPlugin.AbortedQuestion(
                            row.Input, wallSeconds);
                // Sequence is the number of changes already stored for that question plus one; for
                // example, a question with two earlier changes gets sequence 3.
                data.HumanQuestionOptionChanges.Add(
                    new HumanQuestionOptionChangeRow {
                        Id = Guid.NewGuid(), HumanQuestionId = row.Id,
                        Sequence = checked(data.HumanQuestionOptionChanges
                            .Count(item => item.HumanQuestionId == row.Id) + 1),
                        Input = transform
                    });
                // Only the first closed question passes its open-question details; later ones pass
                // default. The label is "abort" without a timeout. With one, it is
                // "resolved-by-system" when the parsed id equals TimeoutRelatedId, and
                // "resolved-by-human" otherwise.
                await CreatePluginAssistantTurnAsync(data, session, row.ToolCallMessageId,
                    open: sent == 0 ? new(row.Id, row.CorrelationKind, row.CorrelationExternalId,
                        row.ModelCallId, row.ManualInvocationId) : default,
                    row.ToolCallMessageId, new(pluginId, relatedQuestionTimeout is null
                        ? "abort"
                        : relatedId == Taldenix.Agent.Host.Core.Plugins.HumanQuestion.HumanQuestionPlugin.TimeoutRelatedId
                            ? "resolved-by-system" : "resolved-by-human", row.Id, wallSeconds,
                            Taldenix.Agent.Host.Core.Turn.Content.Text(related.Body)), cancellationToken).ConfigureAwait(false);
                // The counter is incremented with checked arithmetic after each successful close.
                // It decides both which row gets the neutral outcome and whether a timeout close
                // removed anything.
                sent = checked(sent + 1);
            }
        // A timeout close must remove at least one open question.
        if (relatedQuestionTimeout is not null && sent == 0)
            throw new InvalidOperationException("No open question was removed.");
        // Progress is kept while a user priority is pending. Otherwise it counts as collected only
        // when the selection revision is exactly one past the queue baseline.
        var progress = queue.Session.UserInputPriority!.HasValue
            ? queue.Session.ProgressState
            : session.ContextSelectionRevision ==
                checked(queue.Baseline + 1)
                    ? Taldenix.Agent.Host.Core.Turn.UserProgressState.ModelCollected
                    : Taldenix.Agent.Host.Core.Turn.UserProgressState.NotCollected;
        // Holds the queued continuation input. It stays null when none is queued, and then the
        // execution run below records no carrier message and no result queue input.
        QueueInputRow? question2 = null;
        // A continuing completion keeps the queue's current priority. Otherwise a completion on a
        // non-archived session takes the resume priority, and every remaining case uses
        // keepPriority, which is false unless a resume already heads the queue.
        var priority = continuation
            ? queue.Session.UserInputPriority!.Value
            : !archivedForQuestion && outcome is CompleteHumanQuestionOutcome
                ? HumanQuestionDelivery.Resume.Priority! : keepPriority;
        // An archived primary session gets no queued continuation unless the outcome is an
        // explicit dispatch.
        if (outcome is DispatchHumanQuestionOutcome || !archivedForQuestion)
        {
            // A dispatch supplies its own priority; any other outcome that reaches here is queued
            // as a dispatch at the resume priority.
            var dispatch = outcome is DispatchHumanQuestionOutcome dispatchOutcome
                ? dispatchOutcome
                : new DispatchHumanQuestionOutcome(
                    HumanQuestionDelivery.Resume.Priority!.Value);
            // The row is stamped with the wall clock rather than the supplied now. Its content is
            // the plugin's resolution text for the chosen source.
            question2 = HumanQuestionDelivery.CreateExistingChangeRow(
                queue.Session, Taldenix.Agent.Host.Core.Plugins.HumanQuestion.HumanQuestionPlugin
                .ResolutionContent(pluginId, source), "tool", Guid.Empty, DateTimeOffset.UtcNow,
                dispatch.Priority, HumanQuestionPluginWire.ContinuationMetadata());
            data.QueueInputs.Add(question2);
        }
        // The priority is written to the queue session whether or not a continuation row was
        // added.
        queue.Session.UserInputPriority = priority;
        // The question id doubles as the id of a completed execution run that records how the
        // question was resolved.
        data.ExecutionRuns.Add(new ExecutionRunRow {
            Id = questionId,
            OwnerKind =
                session.OwnerKind == OwnerKind.WorkerAssistant.Value
                || session.OwnerKind == OwnerKind.CompactionAssistant.Value
                    ? OwnerKind.WorkerAssistant.Value
                    : OwnerKind.PrimaryAssistant.Value,
            OwnerId = question.SessionId,
            CreatedAt = now, StartedAt = now, AttemptIndex = 0,
            State = (byte)AgentRunState.Completed,
            CarrierMessageId = question2 is null ? null : question.ToolCallMessageId,
            CorrelationKind = question.CorrelationKind,
            CorrelationExternalId = question.CorrelationExternalId,
            ModelCallId = ModelQuestion(question.CorrelationKind)
                ? question.CorrelationExternalId : question.ModelCallId,
            ResultSource = source,
            ResultQueueInputId = question2?.Id,
            ResultContent = answered?.Content,
            ResultMetadata = answered?.Metadata,
            ResultCreatedAt = answered?.CreatedAt,
            ResultWallClockComplete = answered?.WallClockComplete,
            ResultCompletedAt = now
        });
        DatabaseExtensions.MarkConversationRelevantChange(data);
        // On a concurrency failure the tracker is cleared so nothing half-applied is saved again.
        try { await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false); }
        catch (DbUpdateConcurrencyException error)
        {
            data.ChangeTracker.Clear();
            // The concurrency failure is kept as the inner exception, so callers can tell a lost
            // race apart from other save errors.
            throw new SessionStoreConcurrencyException(
                 "The conversation advanced before the question closed.", null, error);
        }
        // The snapshot is built after the save and before the commit, so it reads this close's own
        // changes within the same serializable transaction.
        StoredQueueChange<HumanQuestionResult> result = new(new(question.Id, question.Input), await BuildSnapshotAsync(
            data, question.SessionId, cancellationToken).ConfigureAwait(false));
        // Commit happens only after the snapshot succeeds; a failure while building it leaves the
        // whole close uncommitted.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Arguments are checked before the queue transaction opens. The returned list holds one claim
    /// per batch stamped with this turn, in batch start order, and is empty when no batch passes
    /// every check.
    /// </summary>
    public Task<StoredQueueChange<IReadOnlyList<StoredPromptClaim>>> ClaimToolReturnsAsync(
        ConversationOwner owner, Guid runId, string turnId,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(runId);
        ArgumentException.ThrowIfNullOrWhiteSpace(turnId);
        // All claims run inside one queue transaction for the owner, so a batch claimed here
        // cannot be claimed by another turn at the same time.
        return QueueTransactionAsync<IReadOnlyList<StoredPromptClaim>>(owner, async (data, queue) =>
        {
            // Candidates are this queue owner's completed, unclaimed batches, oldest StartedAt
            // first.
            var batches = await data.ToolBatches.AsNoTracking()
                .Where(row => row.OwnerKind == queue.Session.OwnerKind
                    && row.OwnerId == queue.Session.OwnerId
                    && row.State == ToolBatchState.Completed
                    && row.ClaimedAt == null)
                .OrderBy(row => row.StartedAt)
                .Select(row => row.Id)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            var claims = new List<StoredPromptClaim>();
            foreach (var batchId in batches)
            {
                var current = await data.ToolBatches
                    .SingleAsync(row => row.Id == batchId, cancellationToken)
                    .ConfigureAwait(false);
                // The claim is checked again on the tracked row, because the list above was read
                // without tracking.
                if (current.ClaimedAt is not null) continue;
                // The batch items' run ids in emission order are the reference list; every other
                // count below is compared with its length.
                var expected = await data.ToolBatchItems.AsNoTracking()
                    .Where(row => row.BatchId == batchId)
                    .OrderBy(row => row.EmissionIndex)
                    .Select(row => row.RunId)
                    .ToArrayAsync(cancellationToken).ConfigureAwait(false);
                // A batch with no items is never claimed.
                if (expected.Length == 0) continue;
                var owned = await data.ExecutionRuns.AsNoTracking()
                    .Where(row => row.BatchId == batchId)
                    .OrderBy(row => row.BatchEmissionIndex)
                    .Select(row => row.Id)
                    .ToArrayAsync(cancellationToken).ConfigureAwait(false);
                // Tool returns are compared with the tool messages and history nodes by id.
                // Without a pre-compaction follow-up call, every return id must already appear in
                // both. With one, no return id may appear in either. For example, a return id
                // present as a tool message fails the follow-up case.
                var returns = await data.ToolReturns.AsNoTracking()
                    .Where(row => row.BatchId == batchId)
                    .OrderBy(row => row.EmissionIndex)
                    .Select(row => row.RunId)
                    .ToArrayAsync(cancellationToken).ConfigureAwait(false);
                var messages = await data.Messages.AsNoTracking()
                    .Where(row => row.Role == "tool"
                        && row.OwnerKind == current.OwnerKind
                        && row.OwnerId == current.OwnerId)
                    .Select(row => row.Id)
                    .ToListAsync(cancellationToken).ConfigureAwait(false);
                // History tool nodes are read across every owner, since no owner filter is applied
                // to this query.
                var historyMessages = await data.HistoryNodes.AsNoTracking()
                    .Where(row => row.Role == "tool")
                    .Select(row => row.Id)
                    .ToListAsync(cancellationToken).ConfigureAwait(false);
                // Receipts are the transcript attempts tied to this batch. Each must be accepted
                // and point at a context item of kind ToolResult.
                var receipts = await data.ModelTranscriptAttempts.AsNoTracking()
                    .Where(row => row.ToolReturnBatchId == batchId)
                    .ToArrayAsync(cancellationToken).ConfigureAwait(false);
                var transforms = await data.ModelTranscriptItemTransforms
                    .AsNoTracking().Where(row => row.ToolReturnBatchId == batchId)
                    .ToListAsync(cancellationToken).ConfigureAwait(false);
                var items = await data.ToolBatchItems.AsNoTracking()
                    .Where(row => row.BatchId == batchId)
                    .ToListAsync(cancellationToken).ConfigureAwait(false);
                var contextItems = await data.ExecutionContextItems.AsNoTracking()
                    .Where(row => row.OwnerKind == current.OwnerKind &&
                        row.OwnerId == current.OwnerId)
                    .ToListAsync(cancellationToken).ConfigureAwait(false);
                var turnMessages = await data.Messages.AsNoTracking()
                    .Where(row => row.Role == "assistant-turn" &&
                        row.OwnerKind == current.OwnerKind &&
                        row.OwnerId == current.OwnerId)
                    .Select(row => row.Id).ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
                var turnHistory = await data.HistoryNodes.AsNoTracking()
                    .Where(row => row.Role == "assistant-turn")
                    .Select(row => row.Id).ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
                // The set holds the distinct turn message ids whose batch items join to a model
                // tool call at item index 0. Duplicates collapse, so two items on one turn message
                // count once against the expected length.
                var calls = new HashSet<string>(await data.ToolBatchItems
                    .Where(row => row.BatchId == batchId)
                    .Join(data.ModelToolCalls.AsNoTracking(),
                        left => new { left.TurnMessageId, left.CallId },
                        right => new { TurnMessageId = right.MessageId, right.CallId },
                        (left, right) => new {
                            left.TurnMessageId, right.CallId, right.ItemIndex })
                    .Where(row => row.ItemIndex == 0).Select(row => row.TurnMessageId)
                    .ToListAsync(cancellationToken).ConfigureAwait(false));
                // Keeps the batch's model calls that have no continuation batch yet, ordered by
                // completion time and paired with their transcripts. The group join uses a
                // constant key, so each pair carries every tool batch, which the follow-up search
                // then filters by owner and claim state.
                var liveCampaigns = await data.ModelCalls.AsNoTracking()
                    .Where(row => row.BatchId == batchId &&
                        row.ContinuationBatchId == null)
                    .OrderBy(row => row.CompletedAt)
                    .Join(data.ModelTranscripts.AsNoTracking(),
                        left => left.Id, right => right.ModelCallId,
                        (left, right) => new { Call = left, Transcript = right })
                    .GroupJoin(data.ToolBatches.AsNoTracking(),
                        _ => (bool?)true, _ => (bool?)true, (pair, batches) =>
                            new { pair.Call, pair.Transcript, Batches = batches })
                    .ToListAsync(cancellationToken).ConfigureAwait(false);
                // More than one matching follow-up call throws. Zero selects the normal path.
                ModelCallRow? precompactionFollowUpCall = liveCampaigns.SingleOrDefault(row =>
                    row.Call.ResponseId != null && row.Batches.Any(candidate =>
                        candidate.OwnerKind == OwnerKind.PrimaryAssistant.Value &&
                        candidate.OwnerId == row.Call.OwnerId &&
                        candidate.State == ToolBatchState.Completed &&
                        candidate.ClaimedAt == null) &&
                    row.Transcript.Roles.Contains("assistant-turn")
                    )?.Call;
                // Every count and link must agree: runs, returns, messages, receipts, calls,
                // transforms and context items. A batch that is not yet consistent is skipped, not
                // failed, so a later call can claim it.
                if (expected.Length != owned.Length || expected.Length != returns.Length
                    || expected.Length != messages.Count || expected.Length != receipts.Length
                    || expected.Length != calls.Count
                    || expected.Length != transforms.Count
                    || items.Exists(item => item.EmissionIndex !=
                        transforms.SingleOrDefault(row => row.CallId == item.CallId)
                            ?.EmissionIndex)
                    || receipts.Any(row => row.AcceptedAt == null
                        || row.ResultContextSequence == null ||
                        contextItems.SingleOrDefault(item => item.ResultContextSequence
                            == row.ResultContextSequence)?.Kind
                        != ExecutionContextItemKind.ToolResult.Value)
                    || expected.Any(id => !owned.Contains(id))
                    || expected.Any(id => !returns.Contains(id))
                    || (precompactionFollowUpCall == null ? returns.Any(id =>
                        !messages.Contains(id) || !historyMessages.Contains(id))
                        : returns.Any(id =>
                            messages.Contains(id) || historyMessages.Contains(id)))
                    || (precompactionFollowUpCall == null && turnMessages.Any(id =>
                        !calls.Contains(id) || !turnHistory.Contains(id))
                        || (precompactionFollowUpCall != null &&
                            !calls.Contains(precompactionFollowUpCall.MessageId)))) continue;
                // Reached only when every consistency check passed; the batch is stamped with the
                // claiming turn and time, and the change is saved by the queue transaction.
                current.ClaimedByTurnId = turnId;
                // The claim time is the wall clock at claim, not a caller-supplied time.
                current.ClaimedAt = DateTimeOffset.UtcNow;
                claims.Add(new StoredPromptClaim(batchId, turnId));
            }
            return claims;
        }, cancellationToken);
    }

    /// <summary>
    /// Runs the flag change and the worker check in one transaction. A missing chat throws
    /// KeyNotFoundException. When the flag already matches, nothing changes, but the worker check
    /// still runs and can still throw.
    /// </summary>
    private async Task SetSessionArchivedAsync(Guid sessionId, bool archived, CancellationToken cancellationToken)
    {
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var row = await data.Sessions.SingleOrDefaultAsync(value => value.Id == sessionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The chat does not exist.");
        // Revision and position change only on a real flag change, so repeating the same request
        // keeps the chat's place in the list.
        if (row.Archived != archived)
        {
            row.Archived = archived;
            // Checked arithmetic makes an overflowing revision throw instead of wrapping.
            row.Revision = checked(row.Revision + 1);
            // This assumes the chat belongs to a project; a null ProjectId throws here.
            row.Position = await TopPositionAsync(data, data.Sessions, row.ProjectId!.Value, cancellationToken).ConfigureAwait(false);
            // Only archiving resolves the conversation's unavailable questions; unarchiving leaves
            // questions as they are.
            if (archived)
                await ResolveUnavailableQuestionsAsync(data, new ConversationOwner(row.Id), cancellationToken).ConfigureAwait(false);
        }
        // The check runs after the flag change but before saving. Any live, undisposed worker
        // archived from this chat rolls back the whole change.
        var activeWorkers = await data.Sessions.Where(value => value.ArchivedFromSessionId == sessionId
                && value.DeletedAt == null && value.RetainedArtifactDeletionCompletedAt == null)
            .CountAsync(cancellationToken).ConfigureAwait(false);
        if (activeWorkers != 0)
        {
            // The transaction is rolled back explicitly before the throw, so neither the flag
            // change nor any resolved questions are kept.
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException("The chat owns running or undisposed work.");
        }
        await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
