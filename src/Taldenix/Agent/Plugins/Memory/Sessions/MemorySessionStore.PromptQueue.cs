/*
 * Implements the prompt-queue side of the session store: enqueueing input from users, features,
 * applications and tool returns, reading the queue, and claiming, resolving, reconciling,
 * discarding and editing queued prompts. Reads are single remote calls. Each mutation runs inside
 * QueueTransactionAsync, which hands a transaction and the loaded queue to a callback; the
 * callback edits rows and calls Advance to raise the queue revision. A prompt goes from pending to
 * claimed in TryClaimAsync, and ResolveClaimsAsync then records the runtime's answer in the
 * input's JSON attempt list. Inputs left unknown can later be settled by ReconcileInputAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using d = Taldenix.Agent.Host.Infrastructure;
using l = Taldenix.Search.Contracts.Sessions;
using m = Taldenix.Agent.Sdk;
using plg = Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

public sealed partial class MemorySessionStore:plg::ISessionStore,plg::IUsageStore,m::ICoreDataStoreOpening,m::ICoreDataStore,IAsyncDisposable,m::IDataStoreHolder,plg::ISessionHistoryClearing
{
    /// <summary>
    /// Lists each session's workers, passing every SessionStatus value so workers in any status are
    /// included. It reads conversation data for all of them in one call, then resolves unavailable
    /// questions for workers before their sessions, with one resolved set shared by every call.
    /// </summary>
    private static async Task ResolveDeletedQuestionsAsync(SessionTransaction tx,Guid[] sessions,CancellationToken token)
    {
        // An empty session array returns before any remote call is made.
        if(sessions.Length==0)return;
        var workers=new List<Guid>();
        foreach(var session in sessions)workers.AddRange((await tx.CallAsync<l::ListWorkersArguments,l::SessionList>("sessions.ListWorkers",new(null,session,Enum.GetValues<m::SessionStatus>().Select(status=>(int)status).ToList()),token).ConfigureAwait(false)).Sessions.Select(worker=>worker.Row.Id));
        // Union drops duplicate ids so the single read names each conversation once.
        var conversations=workers.Union(sessions).ToArray();
        await tx.ReadAsync("conversation",new l::ConversationReadArguments(null,null,conversations,null,null,null,conversations),token).ConfigureAwait(false);
        var resolved=new HashSet<Guid>();
        foreach(var conversation in workers.Concat(sessions))ResolveUnavailableQuestions(tx,conversation,resolved);
    }

    /// <summary>
    /// The four enqueue methods differ only in the operation name and the origin record passed to
    /// EnqueueCoreAsync. Application and tool-return input carries no attachments or previews, and
    /// the feature id, text and invocation id must not be blank.
    /// </summary>
    public Task<plg::StoredQueueChange<plg::StoredPromptInput>> EnqueueAsync(m::ConversationOwner owner,m::PromptInput input,IReadOnlyList<plg::PreparedAttachmentPreview>?previews=null,CancellationToken cancellationToken=default)=>EnqueueCoreAsync("sessions.Enqueue",owner,input,new(plg::InputOriginKind.User,null,null,null,null,null),previews,cancellationToken);
    public Task<plg::StoredQueueChange<plg::StoredPromptInput>> EnqueueFromFeatureAsync(m::ConversationOwner owner,string featureId,m::PromptInput input,IReadOnlyList<plg::PreparedAttachmentPreview>?previews=null,m::ConversationOwner?sender=null,CancellationToken cancellationToken=default) { ArgumentException.ThrowIfNullOrWhiteSpace(featureId);return EnqueueCoreAsync("sessions.Enqueue",owner,input,new(plg::InputOriginKind.Application,null,featureId,null,null,sender),previews,cancellationToken); }
    public Task<plg::StoredQueueChange<plg::StoredPromptInput>> EnqueueFromApplicationAsync(m::ConversationOwner owner,string text,CancellationToken cancellationToken=default) { ArgumentException.ThrowIfNullOrWhiteSpace(text);return EnqueueCoreAsync("sessions.EnqueueFromApplication",owner,new(text,Array.Empty<m::Inference.LlmAttachment>()),new(plg::InputOriginKind.Application,null,null,null,null,null),null,cancellationToken); }
    public Task<plg::StoredQueueChange<plg::StoredPromptInput>> EnqueueToolReturnAsync(m::ConversationOwner owner,string invocationId,string text,CancellationToken cancellationToken=default) { ArgumentException.ThrowIfNullOrWhiteSpace(invocationId);ArgumentException.ThrowIfNullOrWhiteSpace(text);return EnqueueCoreAsync("sessions.EnqueueToolReturn",owner,new(text,Array.Empty<m::Inference.LlmAttachment>()),new(plg::InputOriginKind.ToolReturn,null,null,null,null,null){InvocationId=invocationId},null,cancellationToken); }

    public async Task<plg::StoredPromptQueueSnapshot> ReadQueueAsync(m::ConversationOwner owner,CancellationToken cancellationToken=default)
    {
        d::SessionRowCodec.ValidateOwner(owner);
        // QueueOf turns the returned DTO into the snapshot handed to callers.
        return QueueOf(await CallAsync<l::OwnerArguments,l::QueueSnapshotDto>("sessions.ReadQueue",new(owner.Id),cancellationToken).ConfigureAwait(false));
    }

    public async Task<IReadOnlyList<plg::WaitingPrompt>> ReadWaitingPromptsAsync(m::ConversationOwner owner,CancellationToken cancellationToken=default)
    {
        d::SessionRowCodec.ValidateOwner(owner);
        // The list carries previews for all prompts together, so DescribeHolder picks out each
        // prompt's previews by its id.
        var list=await CallAsync<l::OwnerArguments,l::WaitingPromptList>("sessions.ReadWaitingPrompts",new(owner.Id),cancellationToken).ConfigureAwait(false);return Array.AsReadOnly(list.Prompts.Select(prompt=>new plg::WaitingPrompt(prompt.Id,prompt.Text,prompt.HasAttachments,Array.AsReadOnly(DescribeHolder(list.Previews,prompt.Id)))).ToArray());
    }

    public Task<plg::StoredQueueChange<IReadOnlyList<plg::StoredPromptClaim>>> TryClaimAsync(m::ConversationOwner owner,long expectedQueueRevision,Guid runId,Guid?promptId=null,string?llmTurnId=null,CancellationToken cancellationToken=default)
    {
        // Steering needs both ids or neither: a promptId with a null llmTurnId throws, as does a
        // turn id without a prompt id.
        d::SessionRowCodec.ValidateId(runId);if(promptId!=null)d::SessionRowCodec.ValidateId(promptId.Value);if(llmTurnId!=null)ArgumentException.ThrowIfNullOrWhiteSpace(llmTurnId);if((llmTurnId==null)!=(promptId==null))throw new ArgumentException("Steering must identify both the queued input and the actual target turn.",nameof(promptId));
        return QueueTransactionAsync<IReadOnlyList<plg::StoredPromptClaim>>("TryClaim",owner,(tx,queue)=>
        {
            // A stale revision, a blocked workspace or an unavailable owner yields an empty claim
            // list instead of an error.
            if(queue.Principal.QueueRevision!=expectedQueueRevision||queue.Principal.WorkspaceBlocked||!Available(tx,owner.Id))
                return Array.Empty<plg::StoredPromptClaim>();
            // Steering claims the named pending prompt; otherwise the pending unclaimed prompt with
            // the lowest sequence, as the SQLite store claims.
            d::PromptQueueRow[] candidate=promptId is{} steered
                ?[..queue.Pending.Where(row=>row.PromptId==steered&&row.State==m::PromptState.Pending)]
                :[..queue.Pending.Where(row=>row.ClaimId==null&&row.State==m::PromptState.Pending).OrderBy(row=>row.Sequence).Take(1)];
            var claimed=new List<plg::StoredPromptClaim>();
            foreach(var q in candidate)
            {
                // Each claim gets a fresh id. It is appended to the input's decoded attempt list
                // as Claimed, with an empty turn id when none was given, and stored on the queue
                // row so ResolveClaimsAsync can later match both.
                var row=queue.RequiredInput(q.PromptId);var claimId=Guid.NewGuid();
                var attempts=d::SessionRowCodec.Decode<List<plg::InputSubmissionAttempt>>(row.Attempts);attempts.Add(new(claimId,runId,llmTurnId??string.Empty,plg::InputAcceptance.Claimed));row.Attempts=System.Text.Json.JsonSerializer.Serialize(attempts);
                q.State=m::PromptState.Claimed;q.ClaimId=claimId;
                claimed.Add(new(d::SessionRowCodec.ReadInput(row,queue.AttachmentsOf(row.Id)),claimId,runId,llmTurnId??string.Empty));
                // The revision rises once per claimed row.
                queue.Advance();
            }
            return claimed.AsReadOnly();
        },cancellationToken);
    }

    public async Task<plg::StoredPromptQueueSnapshot> ResolveClaimsAsync(m::ConversationOwner owner,IReadOnlyList<plg::StoredPromptClaim> claims,plg::InputAcceptance acceptance,string?llmTurnId=null,string?reason=null,CancellationToken cancellationToken=default)
    {
        // Claimed is set only by TryClaimAsync, so a resolution must name one of the other defined
        // values. A turn id may be supplied only with Accepted.
        ArgumentNullException.ThrowIfNull(claims);if(!Enum.IsDefined(acceptance)||acceptance==plg::InputAcceptance.Claimed)throw new ArgumentException("A resolution must be accepted, rejected or unknown.",nameof(acceptance));if(llmTurnId!=null){ArgumentException.ThrowIfNullOrWhiteSpace(llmTurnId);if(acceptance!=plg::InputAcceptance.Accepted)throw new ArgumentException("Only an acknowledged turn can supply its runtime identity.",nameof(llmTurnId));}
        return (await QueueTransactionAsync("ResolveClaims",owner,(tx,queue)=>
        {
            // The first loop validates the whole batch before the second changes anything, so one
            // bad claim throws with no attempt or queue row modified.
            var seen=new HashSet<Guid>();var resolved=new List<(d::InputDeliveryRow Row,List<plg::InputSubmissionAttempt> Attempts,int Index,d::PromptQueueRow? Holder)>();
            foreach(var claim in claims)
            {
                ArgumentNullException.ThrowIfNull(claim);d::SessionRowCodec.ValidateId(claim.Input.Id);d::SessionRowCodec.ValidateId(claim.ClaimId);
                if(!seen.Add(claim.Input.Id))throw new ArgumentException("A batch cannot name an input twice.",nameof(claims));
                // The attempt is found by the pair of claim id and run id, so a claim from another
                // run cannot resolve it.
                var row=queue.RequiredInput(claim.Input.Id);var attempts=d::SessionRowCodec.Decode<List<plg::InputSubmissionAttempt>>(row.Attempts);var index=attempts.FindIndex(attempt=>attempt.ClaimId==claim.ClaimId&&attempt.RunId==claim.RunId);
                if(index<0)throw new plg::SessionStoreConcurrencyException("The claim does not belong to this input.");
                // A recorded turn id cannot be replaced by a different one. An empty one, left by
                // a non-steered claim, accepts whatever id is supplied.
                var current=attempts[index];if(llmTurnId!=null&&current.LlmTurnId is{Length:>0} previous&&previous!=llmTurnId)throw new plg::SessionStoreConcurrencyException("The acknowledgement identifies a different runtime turn.");
                // A changing acceptance needs the queue row still claimed by this claim and the
                // attempt still Claimed. Repeating the acceptance already recorded skips this
                // check and leaves the holder null.
                var holder=current.Acceptance==acceptance?null:queue.QueuedOf(row.Id);if(current.Acceptance!=acceptance&&(holder?.ClaimId!=claim.ClaimId||holder.State!=m::PromptState.Claimed||current.Acceptance!=plg::InputAcceptance.Claimed))throw new plg::SessionStoreConcurrencyException("The input is no longer awaiting this claim's acknowledgement.");
                resolved.Add((row,attempts,index,holder));
            }
            var changed=false;
            foreach(var item in resolved)
            {
                var current=item.Attempts[item.Index];
                // A repeated resolution only fills in a new turn id; otherwise the item is skipped
                // and does not count as a change.
                if(current.Acceptance==acceptance){if(llmTurnId!=null&&current.LlmTurnId!=llmTurnId)item.Attempts[item.Index]=current with{LlmTurnId=llmTurnId};else continue;}else
                {
                    item.Attempts[item.Index]=current with{Acceptance=acceptance,LlmTurnId=llmTurnId??current.LlmTurnId};
                    // Accepted removes the queue row. Rejected and Unknown settle the row as
                    // unsent with a diagnostic, and a rejection's message embeds the trimmed
                    // reason when one is given.
                    if(acceptance==plg::InputAcceptance.Accepted)queue.Remove(item.Holder!);
                    else if(acceptance==plg::InputAcceptance.Rejected)queue.SettleUnsent(item.Row,item.Holder!,string.IsNullOrWhiteSpace(reason)?RefusedDiagnostic:"The runtime refused this prompt: "+reason.Trim()+" It is not sent again.");
                    else queue.SettleUnsent(item.Row,item.Holder!,UncertainDiagnostic);
                }
                item.Row.Attempts=System.Text.Json.JsonSerializer.Serialize(item.Attempts);changed=true;
            }
            // The revision rises once per batch when anything changed: resolving three claims
            // together raises it by one, whereas TryClaimAsync raises it once per claimed row.
            if(changed)queue.Advance();
            return changed;
        },cancellationToken).ConfigureAwait(false)).Queue;
    }

    public async Task<plg::StoredPromptQueueSnapshot> ReconcileInputAsync(m::ConversationOwner owner,Guid promptId,m::PromptResolution resolution,plg::AttachmentOmission omission,CancellationToken cancellationToken=default)
    {
        d::SessionRowCodec.ValidateId(promptId);ArgumentNullException.ThrowIfNull(omission);if(!Enum.IsDefined(resolution))throw new ArgumentOutOfRangeException(nameof(resolution));
        return (await QueueTransactionAsync("ReconcileInput",owner,(tx,queue)=>
        {
            // Reconciling needs an attempt still marked Unknown, as left by an Unknown resolution.
            var row=queue.RequiredInput(promptId);var attempts=d::SessionRowCodec.Decode<List<plg::InputSubmissionAttempt>>(row.Attempts);
            // Only an input whose delivery is still uncertain can be reconciled; without such an
            // attempt the call reports no change.
            if(attempts.FindIndex(attempt=>attempt.Acceptance==plg::InputAcceptance.Unknown)<0)return false;
            // Any resolution other than Edited gets the discard diagnostic.
            var diagnostic=resolution is m::PromptResolution.Edited?"Moved back to the composer for editing.":"Pending input explicitly discarded.";
            // The revision rises only while the prompt still holds a queue row.
            if(queue.QueuedOf(promptId) is{} holder){queue.Advance();queue.SettleUnsent(row,holder,diagnostic);}
            // The input is marked discarded and its attachment bytes are released per the
            // omission, whether or not a queue row was still present.
            row.Discarded=true;row.Diagnostic=diagnostic;queue.ReleaseBytes(row,omission);
            return true;
        },cancellationToken).ConfigureAwait(false)).Queue;
    }

    /// <summary>
    /// Both methods share DiscardPendingAsync: ClearPending passes no prompt id, while
    /// RemovePending checks and passes one.
    /// </summary>
    public Task<plg::StoredPromptQueueSnapshot> ClearPendingAsync(m::ConversationOwner owner,plg::AttachmentOmission omission,CancellationToken cancellationToken=default)=>DiscardPendingAsync("ClearPending",owner,null,omission,cancellationToken);
    public Task<plg::StoredPromptQueueSnapshot> RemovePendingAsync(m::ConversationOwner owner,Guid promptId,plg::AttachmentOmission omission,CancellationToken cancellationToken=default)
    { d::SessionRowCodec.ValidateId(promptId);return DiscardPendingAsync("RemovePending",owner,promptId,omission,cancellationToken); }

    public Task<plg::StoredQueueChange<bool>> UpdatePendingAsync(m::ConversationOwner owner,Guid promptId,string text,IReadOnlyList<int> keptAttachments,CancellationToken cancellationToken=default)
    {
        // Kept attachment values must be distinct, so a list such as [0, 2, 0] is rejected. Text
        // may be empty but not null; the edit itself is done by UpdatePrompt inside the queue
        // transaction.
        d::SessionRowCodec.ValidateId(promptId);ArgumentNullException.ThrowIfNull(text);ArgumentNullException.ThrowIfNull(keptAttachments);if(keptAttachments.Distinct().Count()!=keptAttachments.Count)throw new ArgumentException("An attachment can be kept only once.",nameof(keptAttachments));
        return QueueTransactionAsync("UpdatePending",owner,(tx,queue)=>UpdatePrompt(tx,queue,promptId,text,keptAttachments),cancellationToken);
    }
}
