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

// Another version's bodies of MemorySessionStore members, replaced in MemorySessionStore.PromptQueue.cs; kept out of the build.
public sealed partial class MemorySessionStore
{

    public Task<plg::StoredQueueChange<bool>> UpdatePendingAsync(m::ConversationOwner owner,Guid promptId,string text,IReadOnlyList<int> keptAttachments,CancellationToken cancellationToken=default)
    {
        // Kept attachment ordinals must be distinct; repeating one throws before the transaction
        // starts.
        d::SessionRowCodec.ValidateId(promptId);ArgumentNullException.ThrowIfNull(text);ArgumentNullException.ThrowIfNull(keptAttachments);if(keptAttachments.Distinct().Count()!=keptAttachments.Count)throw new ArgumentException("An attachment can be kept only once.",nameof(keptAttachments));
        return QueueTransactionAsync("UpdatePending",owner,(tx,queue)=>
        {var row=queue.RequiredInput(promptId);queue.ReplacePending(row,text,keptAttachments);return true;},cancellationToken);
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
}
