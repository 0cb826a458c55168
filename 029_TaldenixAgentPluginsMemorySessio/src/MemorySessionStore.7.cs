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
    private static async Task ResolveDeletedQuestionsAsync(SessionTransaction tx,Guid[] sessions,CancellationToken token)
    {
        if(sessions.Length==0)return;
        var workers=new List<Guid>();
        // Workers are listed for every session status, so deleted sessions also resolve questions
        // held by workers that are no longer open.
        foreach(var session in sessions)workers.AddRange((await tx.CallAsync<l::ListWorkersArguments,l::SessionList>("sessions.ListWorkers",new(null,session,Enum.GetValues<m::SessionStatus>().Select(status=>(int)status).ToList()),token).ConfigureAwait(false)).Sessions.Select(worker=>worker.Row.Id));
        var conversations=workers.Union(sessions).ToArray();
        // Conversation rows for all workers and sessions are read into the transaction before
        // resolving, so each resolution sees loaded state.
        await tx.ReadAsync("conversation",new l::ConversationReadArguments(null,null,conversations,null,null,null,conversations),token).ConfigureAwait(false);
        // The shared set keeps a question reachable from more than one conversation from being
        // resolved twice.
        var resolved=new HashSet<Guid>();
        foreach(var conversation in workers.Concat(sessions))ResolveUnavailableQuestions(tx,conversation,resolved);
    }

    public Task<plg::StoredQueueChange<plg::StoredPromptInput>> EnqueueAsync(m::ConversationOwner owner,m::PromptInput input,IReadOnlyList<plg::PreparedAttachmentPreview>?previews=null,CancellationToken cancellationToken=default)=>EnqueueCoreAsync("sessions.Enqueue",owner,input,new(plg::InputOriginKind.ToUser,null,null,null,null,null),previews,cancellationToken);
    public Task<plg::StoredQueueChange<plg::StoredPromptInput>> EnqueueFromFeatureAsync(m::ConversationOwner owner,string featureId,m::PromptInput input,IReadOnlyList<plg::PreparedAttachmentPreview>?previews=null,m::ConversationOwner?sender=null,CancellationToken cancellationToken=default) { ArgumentException.ThrowIfNullOrWhiteSpace(featureId);return EnqueueCoreAsync("sessions.Enqueue",owner,input,new(plg::InputOriginKind.FromFeature,null,featureId,null,null,sender),previews,cancellationToken); }
    /// <summary>
    /// Application text uses the FromFeature origin with no feature id and has no attachments.
    /// </summary>
    public Task<plg::StoredQueueChange<plg::StoredPromptInput>> EnqueueFromApplicationAsync(m::ConversationOwner owner,string text,CancellationToken cancellationToken=default) { ArgumentException.ThrowIfNullOrWhiteSpace(text);return EnqueueCoreAsync("sessions.EnqueueFromApplication",owner,new(text,Array.Empty<m::Inference.LlmAttachment>()),new(plg::InputOriginKind.FromFeature,null,null,null,null,null),null,cancellationToken); }
    /// <summary>
    /// A tool return keeps its invocation id so the result can be matched to the call that produced
    /// it.
    /// </summary>
    public Task<plg::StoredQueueChange<plg::StoredPromptInput>> EnqueueToolReturnAsync(m::ConversationOwner owner,string invocationId,string text,CancellationToken cancellationToken=default) { ArgumentException.ThrowIfNullOrWhiteSpace(invocationId);ArgumentException.ThrowIfNullOrWhiteSpace(text);return EnqueueCoreAsync("sessions.EnqueueToolReturn",owner,new(text,Array.Empty<m::Inference.LlmAttachment>()),new(plg::InputOriginKind.ToolReturn,null,null,null,null,null){InvocationId=invocationId},null,cancellationToken); }

    public async Task<plg::StoredPromptQueueSnapshot> ReadQueueAsync(m::ConversationOwner owner,CancellationToken cancellationToken=default)
    {
        d::SessionRowCodec.ValidateOwner(owner);
        return QueueOf(await CallAsync<l::OwnerArguments,l::QueueSnapshotDto>("sessions.ReadQueue",new(owner.Id),cancellationToken).ConfigureAwait(false));
    }

    public async Task<IReadOnlyList<plg::WaitingPrompt>> ReadWaitingPromptsAsync(m::ConversationOwner owner,CancellationToken cancellationToken=default)
    {
        d::SessionRowCodec.ValidateOwner(owner);
        var list=await CallAsync<l::OwnerArguments,l::WaitingPromptList>("sessions.ReadWaitingPrompts",new(owner.Id),cancellationToken).ConfigureAwait(false);return Array.AsReadOnly(list.Prompts.Select(prompt=>new plg::WaitingPrompt(prompt.Id,prompt.Text,prompt.HasAttachments,Array.AsReadOnly(DescribeHolder(list.Previews,prompt.Id)))).ToArray());
    }

    public Task<plg::StoredQueueChange<IReadOnlyList<plg::StoredPromptClaim>>> TryClaimAsync(m::ConversationOwner owner,long expectedQueueRevision,Guid runId,Guid?promptId=null,string?llmTurnId=null,CancellationToken cancellationToken=default)
    {
        // Steering takes promptId and llmTurnId together or neither; passing one alone throws.
        d::SessionRowCodec.ValidateId(runId);if(promptId!=null)d::SessionRowCodec.ValidateId(promptId.Value);if(llmTurnId!=null)ArgumentException.ThrowIfNullOrWhiteSpace(llmTurnId);if((llmTurnId==null)!=(promptId==null))throw new ArgumentException("Steering must identify both the queued input and the actual target turn.",nameof(promptId));
        return QueueTransactionAsync<IReadOnlyList<plg::StoredPromptClaim>>("TryClaim",owner,(tx,queue)=>
        {
            // The caller's expected revision must match, so a claim based on a stale snapshot is
            // refused.
            CompareQueue(queue,expectedQueueRevision);
            // A blocked workspace or an unavailable owner yields an empty claim list instead of an
            // error.
            if(queue.Principal.WorkspaceBlocked||!Available(tx,owner.Id))
                return Array.Empty<plg::StoredPromptClaim>();
            var queueOpen=queue.Principal.Status==m::SessionStatus.Open;
            var claimed=new List<plg::StoredPromptClaim>();
            foreach(var q in queue.Pending)
            {
                var row=queue.Inputs[q.PromptId];
                // ToTask and ToWorker inputs are never claimed here, whatever the queue state.
                if(row.Kind==plg::InputOriginKind.ToTask||row.Kind==plg::InputOriginKind.ToWorker)continue;
                // When steering names a prompt, only that prompt is considered and tool returns
                // are excluded even if they match.
                if(promptId!=null&&(row.Kind==plg::InputOriginKind.ToolReturn||q.PromptId!=promptId))continue;
                // A prompt is claimable while the queue is Open only if it is a Question;
                // otherwise every kind qualifies unless a question is held, in which case only
                // ToUser, Question and ToolReturn pass. The first qualifying prompt not in Pending
                // state ends the scan, so claims never skip past work already in flight.
                if(queueOpen?row.Kind==plg::InputOriginKind.Question:(!queue.QuestionHeld||row.Kind is plg::InputOriginKind.ToUser or plg::InputOriginKind.Question or plg::InputOriginKind.ToolReturn)){if(q.State!=plg::PromptState.Pending)break;var claimId=Guid.NewGuid();var attempts=d::SessionRowCodec.Decode<List<plg::InputSubmissionAttempt>>(row.Attempts);attempts.Add(new(claimId,runId,llmTurnId,plg::InputAcceptance.NotAttempted,null,false));row.Attempts=System.Text.Json.JsonSerializer.Serialize(attempts);q.State=plg::PromptState.Processing;q.ClaimId=claimId;claimed.Add(new(d::SessionRowCodec.ReadInput(row,queue.AttachmentsOf(row.Id)),claimId,runId,llmTurnId));}
            }
            if(claimed.Count>0)queue.Advance();
            return claimed.AsReadOnly();
        },cancellationToken);
    }

    public async Task<plg::StoredPromptQueueSnapshot> ResolveClaimsAsync(m::ConversationOwner owner,IReadOnlyList<plg::StoredPromptClaim> claims,plg::InputAcceptance acceptance,string?llmTurnId=null,string?reason=null,CancellationToken cancellationToken=default)
    {
        // NotAttempted is the state a claim starts in, so it cannot be a resolution. A turn id is
        // accepted only with Acknowledged.
        ArgumentNullException.ThrowIfNull(claims);if(!Enum.IsDefined(acceptance)||acceptance==plg::InputAcceptance.NotAttempted)throw new ArgumentException("A resolution must be accepted, rejected or unknown.",nameof(acceptance));if(llmTurnId!=null){ArgumentException.ThrowIfNullOrWhiteSpace(llmTurnId);if(acceptance!=plg::InputAcceptance.Acknowledged)throw new ArgumentException("Only an acknowledged turn can supply its runtime identity.",nameof(llmTurnId));}
        return (await QueueTransactionAsync("ResolveClaims",owner,(tx,queue)=>
        {
            var seen=new HashSet<Guid>();var resolved=new List<(d::InputDeliveryRow Row,List<plg::InputSubmissionAttempt> Attempts,int Index,d::PromptQueueRow? Holder)>();
            foreach(var claim in claims)
            {
                ArgumentNullException.ThrowIfNull(claim);d::SessionRowCodec.ValidateId(claim.Input.Id);d::SessionRowCodec.ValidateId(claim.ClaimId);
                // All claims are validated before any row changes, so a bad or duplicate entry
                // throws without leaving part of the batch applied.
                if(!seen.Add(claim.Input.Id))throw new ArgumentException("A batch cannot name an input twice.",nameof(claims));
                var row=queue.RequiredInput(claim.Input.Id);var attempts=d::SessionRowCodec.Decode<List<plg::InputSubmissionAttempt>>(row.Attempts);var index=attempts.FindIndex(attempt=>attempt.ClaimId==claim.ClaimId&&attempt.RunId==claim.RunId);
                if(index<0)throw new plg::SessionStoreConcurrencyException("The claim does not belong to this input.");
                var current=attempts[index];if(llmTurnId!=null&&current.LlmTurnId is{} previous&&previous!=llmTurnId)throw new plg::SessionStoreConcurrencyException("The acknowledgement identifies a different runtime turn.");
                // A holder is looked up only when acceptance changes. The change is allowed only
                // if the holder is still Processing under this claim and the attempt was
                // NotAttempted, so an input can move out of NotAttempted once.
                var holder=current.Acceptance==acceptance?null:queue.QueuedOf(row.Id);if(current.Acceptance!=acceptance&&(holder?.ClaimId!=claim.ClaimId||holder.State!=plg::PromptState.Processing||current.Acceptance!=plg::InputAcceptance.NotAttempted))throw new plg::SessionStoreConcurrencyException("The input is no longer awaiting this claim's acknowledgement.");
                resolved.Add((row,attempts,index,holder));
            }
            var changed=false;
            foreach(var item in resolved)
            {
                var current=item.Attempts[item.Index];
                // Repeating the same acceptance is idempotent; it only fills in a turn id that
                // differs, otherwise the item is skipped and does not count as a change.
                if(current.Acceptance==acceptance){if(llmTurnId!=null&&current.LlmTurnId!=llmTurnId)item.Attempts[item.Index]=current with{LlmTurnId=llmTurnId};else continue;}else
                {
                    item.Attempts[item.Index]=current with{Acceptance=acceptance,LlmTurnId=llmTurnId??current.LlmTurnId};
                    // Acknowledged inputs leave the queue; rejected and uncertain ones are settled
                    // as unsent with a diagnostic. A blank reason falls back to the stock refusal
                    // text.
                    if(acceptance==plg::InputAcceptance.Acknowledged)queue.Remove(item.Holder!);
                    else if(acceptance==plg::InputAcceptance.Rejected)queue.SettleUnsent(item.Row,item.Holder!,string.IsNullOrWhiteSpace(reason)?RefusedDiagnostic:"The runtime refused this prompt: "+reason.Trim()+" It is not sent again.");
                    else queue.SettleUnsent(item.Row,item.Holder!,UncertainDiagnostic);
                }
                item.Row.Attempts=System.Text.Json.JsonSerializer.Serialize(item.Attempts);changed=true;
            }
            // The queue advances only when some attempt was actually rewritten, so a batch of pure
            // repeats leaves the queue untouched.
            if(changed)queue.Advance();
            return changed;
        },cancellationToken).ConfigureAwait(false)).Queue;
    }

    public async Task<plg::StoredPromptQueueSnapshot> ReconcileInputAsync(m::ConversationOwner owner,Guid promptId,m::PromptResolution resolution,plg::AttachmentOmission omission,CancellationToken cancellationToken=default)
    {
        d::SessionRowCodec.ValidateId(promptId);ArgumentNullException.ThrowIfNull(omission);if(!Enum.IsDefined(resolution))throw new ArgumentOutOfRangeException(nameof(resolution));
        return (await QueueTransactionAsync("ReconcileInput",owner,(tx,queue)=>
        {
            var holder=queue.QueuedOf(promptId)??throw new plg::SessionStoreConcurrencyException("The prompt is no longer queued.");
            // Only holders that carry a delivery claim can be reconciled; any other queued prompt
            // is rejected as a concurrency conflict.
            if(holder.DeliveryClaimId==null)throw new plg::SessionStoreConcurrencyException("Only delivered holders require reconciliation.");
            var row=queue.RequiredInput(promptId);var attempts=d::SessionRowCodec.Decode<List<plg::InputSubmissionAttempt>>(row.Attempts);
            var index=attempts.FindIndex(attempt=>attempt.ClaimId==holder.DeliveryClaimId&&attempt.RunId==holder.DeliveryRunId);
            if(index<0)throw new plg::SessionStoreConcurrencyException("The delivery claim no longer exists.");
            var attempt=attempts[index]=(attempts[index] with{ManuallyReconciled=true,Resolution=resolution});row.Attempts=System.Text.Json.JsonSerializer.Serialize(attempts);
            // Injecting a prompt whose delivery was never attempted just drops the holder; there
            // is nothing to requeue.
            if(resolution==m::PromptResolution.Inject&&attempt.Acceptance==plg::InputAcceptance.NotAttempted){queue.Remove(holder);return true;}
            // Which attachments need a disposition: none if the runtime acknowledged the turn or
            // on ResubmitWithoutQuestion, only content-required ones on ClearAttachments, and all
            // of them otherwise.
            var content=queue.AttachmentsOf(row.Id);var required=attempt.Acceptance==plg::InputAcceptance.Acknowledged?Array.Empty<plg::StoredPromptAttachment>():resolution==m::PromptResolution.ClearAttachments?content.Where(attachment=>attachment.ContentRequired).ToArray():resolution==m::PromptResolution.ResubmitWithoutQuestion?Array.Empty<plg::StoredPromptAttachment>():content;
            if(required.Length>0)
            {
                // The omission must name each required ordinal exactly once. For example, required
                // ordinals 2 and 5 match Removed [5,2] but not [2] or [2,2,5].
                var removed=omission.Removed.Order().ToArray();var expected=required.Select(attachment=>attachment.Ordinal).Order().ToArray();for(var i=1;i<removed.Length;i++)if(removed[i]==removed[i-1])throw new ArgumentException("An omitted attachment can be removed exactly once.",nameof(omission));
                if(!removed.SequenceEqual(expected))throw new ArgumentException($"Every unavailable attachment must have one explicit disposition: {string.Join(", ",expected)}.",nameof(omission));queue.RemoveAttachments(row,omission);
            }
            // Requeueing resets delivery to Running with no active claims or operation, so the
            // next claim starts from a clean delivery state.
            queue.Requeue(holder,holder.DeliveryClaimId,resolution==m::PromptResolution.Inject,holder.DeliveryRunId);queue.DeliveryState=plg::QueueDeliveryState.Running;queue.DeliveryActiveUtc=null;queue.OperationId=null;queue.ActiveClaimCount=0;
            return true;
        },cancellationToken).ConfigureAwait(false)).Queue;
    }

    public Task<plg::StoredPromptQueueSnapshot> ClearPendingAsync(m::ConversationOwner owner,plg::AttachmentOmission omission,CancellationToken cancellationToken=default)=>DiscardPendingAsync("ClearPending",owner,null,omission,cancellationToken);
    public Task<plg::StoredPromptQueueSnapshot> RemovePendingAsync(m::ConversationOwner owner,Guid promptId,plg::AttachmentOmission omission,CancellationToken cancellationToken=default)
    { d::SessionRowCodec.ValidateId(promptId);return DiscardPendingAsync("RemovePending",owner,promptId,omission,cancellationToken); }

    public Task<plg::StoredQueueChange<bool>> UpdatePendingAsync(m::ConversationOwner owner,Guid promptId,string text,IReadOnlyList<int> keptAttachments,CancellationToken cancellationToken=default)
    {
        // Kept attachment ordinals must be distinct; repeating one throws before the transaction
        // starts.
        d::SessionRowCodec.ValidateId(promptId);ArgumentNullException.ThrowIfNull(text);ArgumentNullException.ThrowIfNull(keptAttachments);if(keptAttachments.Distinct().Count()!=keptAttachments.Count)throw new ArgumentException("An attachment can be kept only once.",nameof(keptAttachments));
        return QueueTransactionAsync("UpdatePending",owner,(tx,queue)=>
        {var row=queue.RequiredInput(promptId);queue.ReplacePending(row,text,keptAttachments);return true;},cancellationToken);
    }
}
