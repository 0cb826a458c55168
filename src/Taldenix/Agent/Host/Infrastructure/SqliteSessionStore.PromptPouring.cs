/*
 * Queues prompts for a session and hands them out to runs, keeping the ordered list of queued
 * prompt ids either on the session row or on the authority row of the context branch that the
 * session head points to. Pouring writes a delivery row, attachment rows, preview links, a queue
 * row and the extended id list in one save. Claiming picks the first unclaimed delivery, stamps it
 * with the owner's run and turn, drops it from the id list and advances the queue version. Both
 * run under the session change lock, with the branch lock nested inside when the head is on a
 * branch, and publish session changes only after the lock returns. Listing response executions
 * joins stored responses to this session's path nodes.
 */
using System.Runtime.CompilerServices;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Returns the stored execution identity of every model response that has a path node in this
    /// session, ordered by node position; the inner join drops responses with no node here.
    /// </summary>
    public async Task<IReadOnlyList<ResponseExecutionIdentity>> ListResponseExecutionsAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default
    )
    {
        await using AgentDbContext data = await _database.CreateSessionDbContext(
            sessionId,
            cancellationToken
        );
        // Rows are fetched and sorted in the database first, and only then decoded in memory by
        // the codec.
        return (
            await data
                .ModelResponses.AsNoTracking()
                .Join(
                    data.PathNodes.AsNoTracking().Where(node => node.SessionId == sessionId),
                    response => response.Id,
                    node => node.ResponseId,
                    (response, node) =>
                        new
                        {
                            response.Execution,
                            node.Position,
                        }
                )
                .OrderBy(row => row.Position)
                .ToArrayAsync(cancellationToken)
        )
            .Select(row => SessionRowCodec.Decode<ResponseExecutionIdentity>(row.Execution))
            .ToArray();
    }

    public async Task<StorePour> PourPromptAsync(
        Guid sessionId,
        ConversationOwner owner,
        InferencePayload request,
        PromptProvenance provenance,
        int interruptedToolCalls,
        int rejectedToolCalls,
        CancellationToken cancellationToken
    )
    {
        // The owner must belong to the session being written; a mismatch throws before any
        // database context is opened.
        if (owner.SessionId != sessionId)
        {
            throw new InvalidOperationException(
                $"Prompt pour owner session {owner.SessionId} does not match store session {sessionId}."
            );
        }
        // One version-7 id taken from the store clock serves as the delivery id, the queue row's
        // prompt id, the attachment key and the preview link input id, so all of them tie back to
        // one prompt.
        Guid promptId = Guid.CreateVersion7(_clock.Now());
        await using AgentDbContext data = await _database.CreateSessionDbContext(
            sessionId,
            cancellationToken
        );
        // The whole pour runs inside the session change lock; the callback receives the token the
        // lock hands to it.
        StorePour result = await LockSessionChangesAsync(
            data,
            sessionId,
            Bound(cancellationToken),
            async cancellationToken =>
                await PourPromptLockedAsync(
                    promptId,
                    data,
                    sessionId,
                    owner,
                    request,
                    provenance,
                    interruptedToolCalls,
                    rejectedToolCalls,
                    cancellationToken
                )
        );
        // Reached only when the locked pour returns, so a pour that throws publishes nothing; a
        // failed save still publishes.
        PublishSessionChanges(sessionId);
        return result;
    }

    /// <summary>
    /// Must run while the session change lock is held; it reads the session head to decide where
    /// the queued id list lives.
    /// </summary>
    private async Task<StorePour> PourPromptLockedAsync(
        Guid promptId,
        AgentDbContext data,
        Guid sessionId,
        ConversationOwner owner,
        InferencePayload request,
        PromptProvenance provenance,
        int interruptedToolCalls,
        int rejectedToolCalls,
        CancellationToken cancellationToken
    )
    {
        // A missing session throws KeyNotFoundException, and nothing has been added to the context
        // yet.
        SessionRow session = await data
            .Sessions.Where(row => row.Id == sessionId)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new KeyNotFoundException($"Agent session {sessionId} was not found.");
        // A null branch id means the queue list lives on the session row; otherwise it lives on
        // that branch's authority row.
        Guid? branchId = SessionRowCodec.ReadBranchId(session.HeadNodeId);
        // Only a subagent completion notice is recorded as SubagentCompleted; any other provenance
        // is recorded as Operator input.
        InputDeliveryKind deliveryKind = provenance switch
        {
            SubagentCompletedPrompt => InputDeliveryKind.SubagentCompleted,
            _ => InputDeliveryKind.Operator,
        };
        // A local function, so the same steps can run directly or inside the branch lock without
        // duplicating them.
        async ValueTask<StorePour> PourAsync()
        {
            byte[] payload = SessionRowCodec.Encode(request);
            // The delivery takes its run and turn from the owner; claiming later only considers
            // deliveries whose RunId is null.
            data.InputDeliveries.Add(
                new InputDeliveryRow
                {
                    Id = promptId,
                    SessionId = sessionId,
                    RunId = owner.RunId,
                    TurnId = owner.TurnId,
                    Kind = deliveryKind,
                }
            );
            // Attachment rows are keyed by the prompt id and their zero-based index in request
            // order.
            data.InputAttachments.AddRange(
                request.Attachments.Select(
                    (attachment, index) => AttachmentRow(promptId, index, attachment)
                )
            );
            foreach (LlmAttachment attachment in request.Attachments)
            {
                // The factory builds the link that names this prompt as the holder of the
                // attachment's prepared preview.
                await StagePreviewRequestIfNeeded(
                    attachment,
                    r => new PendingPreviewLinkRow
                    {
                        Id = Guid.CreateVersion7(_clock.Now()),
                        PreviewId = r.Prepared.PreviewId,
                        Reason = PendingPreviewHolderKind.Prompt,
                        InputId = promptId,
                    },
                    data,
                    cancellationToken
                );
            }
            var row = new PromptQueueRow
            {
                PromptId = promptId,
                SessionId = sessionId,
                Payload = payload,
            };
            data.PromptQueue.Add(row);
            // This query reads saved queue rows only, so the row added just above is not in it;
            // appending the new id keeps it last without duplication, e.g. saved [A, B] becomes
            // [A, B, P].
            var queued = await data
                .PromptQueue.Where(queue => queue.SessionId == sessionId)
                .OrderBy(queue => queue.Order)
                .Select(queue => queue.PromptId)
                .ToArrayAsync(cancellationToken);
            queued = [.. queued, promptId];
            if (branchId is null)
            {
                data.Sessions.Single(row => row.Id == sessionId).QueuedPromptIds = queued;
            }
            else
            {
                // On a branch the list is written to the branch authority, and fork activation is
                // continued in the same unit of work before saving.
                data.ContextBranchAuthorities.Single(row => row.BranchId == branchId).QueuedPromptIds =
                    queued;
                await ContinueForkActivationAsync(
                    data,
                    sessionId,
                    branchId.Value,
                    cancellationToken
                );
            }
            // A false result is reported as PromptSaveFailed instead of throwing.
            bool savedWithClaim = await data.TrySaveChangesAsync(cancellationToken);
            StorePour saved = savedWithClaim
                ? (StorePour.SavedPrompt)new(promptId)
                : new StorePour.PromptSaveFailed();
            // After a successful save, a subagent completion must be paired with its delegation
            // record through CompletionPromptId; if no such record exists, the pour throws even
            // though the save has already gone through.
            if (
                saved is StorePour.SavedPrompt
                && provenance is SubagentCompletedPrompt notice
                && !data.Delegations.Any(record =>
                    record.SessionId == session.Id
                    && record.DelegationId == notice.DelegationId
                    && record.CompletionPromptId == promptId
                )
            )
            {
                throw new InvalidOperationException(
                    "Prompt pour did not durably pair its completion prompt with that delegation."
                );
            }
            return saved;
        }
        // The branch lock is taken only when the head is on a branch, and it nests inside the
        // session lock already held.
        StorePour result = branchId is null
            ? await PourAsync()
            : await LockContextBranchChangesAsync(
                data,
                sessionId,
                branchId.Value,
                _ => PourAsync(),
                cancellationToken
            );
        return result;
    }

    public Task AttachDelegationPreviewAsync(
        DelegationPreviewAttachments.AttachmentRelation relation,
        CancellationToken cancellationToken
    ) => DelegationPreviewAttachments.AttachAsync(_database, _clock, relation, cancellationToken);

    /// <summary>
    /// Claims at most one prompt per call: the scan stops at the first unclaimed delivery, whether
    /// or not the owner accepts it.
    /// </summary>
    public async Task<IReadOnlyList<StoredPromptClaim>> ClaimQueuedPromptsAsync(
        ConversationOwner owner,
        IInputQueueOwner session,
        CancellationToken cancellationToken
    )
    {
        // The claiming owner and the queue must share a session; a mismatch throws before any
        // work.
        if (owner.SessionId != session.SessionId)
        {
            throw new InvalidOperationException(
                $"Prompt claim owner session {owner.SessionId} does not match queue session {session.SessionId}."
            );
        }
        await using AgentDbContext data = await _database.CreateSessionDbContext(session.SessionId,
            cancellationToken
        );
        IReadOnlyList<StoredPromptClaim> result = await LockSessionChangesAsync(
            data,
            session.SessionId,
            Bound(cancellationToken),
            async cancellationToken =>
            {
                SessionRow row = await data
                    .Sessions.Where(row => row.Id == session.SessionId)
                    .FirstOrDefaultAsync(cancellationToken)
                    ?? throw new KeyNotFoundException(
                        $"Agent session {session.SessionId} was not found."
                    );
                var claims = new List<(PromptQueueRow Prompt, InputDeliveryRow Input)>();
                Guid? branchId = SessionRowCodec.ReadBranchId(row.HeadNodeId);
                if (branchId is null)
                {
                    // Without a branch, candidates come from the queue table in Order, each paired
                    // with its delivery row, which may be null.
                    var candidates = await data
                        .PromptQueue.Where(queue => queue.SessionId == row.Id)
                        .OrderBy(queue => queue.Order)
                        .Select(queue => new
                        {
                            Queue = queue,
                            Input = data.InputDeliveries.FirstOrDefault(input =>
                                input.Id == queue.PromptId
                            ),
                        })
                        .ToListAsync(cancellationToken);
                    // Only the first candidate with an unclaimed delivery is considered; if the
                    // owner declines it, later ones are not tried.
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        var candidate = candidates[i];
                        if (
                            candidate.Input is not null
                            && candidate.Input.RunId is null
                        )
                        {
                            // The position counts earlier candidates that have no delivery or are
                            // already claimed, e.g. [A claimed, B without delivery, C unclaimed]
                            // puts C at position 2.
                            int deliveryPosition = candidates
                                .Take(i)
                                .Count(prior =>
                                    prior.Input is null || prior.Input.RunId is not null
                                );
                            // The owner decides from the session's hold position and this delivery
                            // position whether it takes the prompt now.
                            if (owner.ShouldReceiveQueuedInput(row.HoldAfterPosition, deliveryPosition))
                            {
                                claims.Add((candidate.Queue, candidate.Input));
                            }
                            break;
                        }
                    }
                    // Unlike the branch path, this path advances the version and saves even when
                    // nothing was claimed.
                    uint version = row.QueueVersion;
                    foreach (var claim in claims)
                    {
                        claim.Input.RunId = owner.RunId;
                        claim.Input.TurnId = owner.TurnId;
                    }
                    // The session's id list is kept minus the claimed id, e.g. [A, B, C] with C
                    // claimed leaves [A, B].
                    List<Guid> retained = row
                        .QueuedPromptIds.Except(claims.Select(claim => claim.Prompt.PromptId))
                        .ToList();
                    row.QueuedPromptIds = retained;
                    row.QueueVersion = AdvanceQueueVersion(version);
                    await data.SaveChangesAsync(cancellationToken);
                }
                else
                {
                    Guid claimedBranchId = branchId.Value;
                    IReadOnlyList<StoredPromptClaim> claimed =
                        await LockContextBranchChangesAsync(
                            data,
                            row.Id,
                            claimedBranchId,
                            async cancellationToken =>
                            {
                                // SingleAsync throws if the branch has no authority row or has
                                // more than one.
                                ContextBranchAuthorityRow authority =
                                    await data.ContextBranchAuthorities.SingleAsync(
                                        candidate => candidate.BranchId == claimedBranchId,
                                        cancellationToken
                                    );
                                // Branch candidates follow the authority's id list order, not the
                                // queue Order column, and each id is resolved by its own queries
                                // for its queue row and delivery.
                                var branchCandidates = SessionRowCodec.DecodeGuidIds(
                                        authority.QueuedPromptIds
                                    )
                                    .Select(promptId => new
                                    {
                                        PromptId = promptId,
                                        Queue = data.PromptQueue.FirstOrDefault(queue =>
                                            queue.PromptId == promptId
                                        ),
                                        Input = data.InputDeliveries.FirstOrDefault(input =>
                                            input.Id == promptId
                                        ),
                                    })
                                    .ToList();
                                for (int i = 0; i < branchCandidates.Count; i++)
                                {
                                    var candidate = branchCandidates[i];
                                    // A branch candidate also needs its queue row, since the claim
                                    // returns that row's payload.
                                    if (
                                        candidate.Queue is not null
                                        && candidate.Input is not null
                                        && candidate.Input.RunId is null
                                    )
                                    {
                                        // The position counts earlier ids that have no delivery or
                                        // a claimed one, so an earlier id whose delivery is
                                        // unclaimed but whose queue row is missing is not counted.
                                        int deliveryPosition = branchCandidates
                                            .Take(i)
                                            .Count(prior =>
                                                prior.Input is null
                                                || prior.Input.RunId is not null
                                            );
                                        if (
                                            owner.ShouldReceiveQueuedInput(
                                                authority.HoldAfterPosition,
                                                deliveryPosition
                                            )
                                        )
                                        {
                                            claims.Add((candidate.Queue, candidate.Input));
                                        }
                                        break;
                                    }
                                }
                                // With nothing claimed, the branch path returns without saving or
                                // changing the version.
                                if (claims.Count == 0)
                                {
                                    return [];
                                }
                                uint version = authority.QueueVersion;
                                foreach (var claim in claims)
                                {
                                    claim.Input.RunId = owner.RunId;
                                    claim.Input.TurnId = owner.TurnId;
                                }
                                // The list is rebuilt from every decoded id minus the claimed one,
                                // so ids without a queue row stay listed.
                                authority.QueuedPromptIds = branchCandidates
                                    .Select(candidate => candidate.PromptId)
                                    .Except(claims.Select(claim => claim.Prompt.PromptId))
                                    .ToList();
                                authority.QueueVersion = AdvanceQueueVersion(version);
                                // The session's version is set to the branch authority's; because
                                // row is already tracked, this query resolves to the same object,
                                // so row.QueueVersion below carries the new value.
                                data.Sessions.Single(candidate => candidate.Id == row.Id)
                                    .QueueVersion = authority.QueueVersion;
                                await data.SaveChangesAsync(cancellationToken);
                                return claims
                                    .Select(claim =>
                                        new StoredPromptClaim(
                                            claim.Prompt.PromptId,
                                            new StoredPromptInput(
                                                DecodePromptPayload(claim.Prompt.Payload),
                                                InputDeliveryAttribution.From(claim.Input)
                                            ),
                                            row.QueueVersion
                                        )
                                    )
                                    .ToArray();
                            },
                            cancellationToken
                        );
                    return claimed;
                }
                // On the session path the claims carry the version just advanced; with no claim
                // this is an empty array.
                return claims.Select(claim =>
                        new StoredPromptClaim(
                            claim.Prompt.PromptId,
                            new StoredPromptInput(
                                DecodePromptPayload(claim.Prompt.Payload),
                                InputDeliveryAttribution.From(claim.Input)
                            ),
                            row.QueueVersion
                        )
                    )
                    .ToArray();
            }
        );
        // Changes are published after every claim call, including those that claimed nothing.
        PublishSessionChanges(session.SessionId);
        return result;
    }

    private sealed record GrantRow(Guid Id, string SourcePath, string SnapshotPath);
}
