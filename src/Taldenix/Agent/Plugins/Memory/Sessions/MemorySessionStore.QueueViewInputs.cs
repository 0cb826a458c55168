/*
 * Queues input and later strips its attachments, using the shared transaction tx and the
 * principal's counters. Append writes an input row and a pending prompt row that share one
 * sequence number, and caches both in memory; ReleaseBytes replaces an input's attachment rows
 * with an omission record and drops its preview links.
 */
using System.Text.Json;

using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Search.Contracts.Sessions;

using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

public sealed partial class MemorySessionStore : ISessionStore
{
private sealed partial class QueueView
{
    internal InputDeliveryRow Append(Guid id, string text, InputOrigin origin, string? diagnostic = null)
    {
        // The sequence is read before it is incremented, so this append gets the stored value;
        // checked makes an overflow throw rather than wrap.
        var sequence = Principal.NextPromptSequence; Principal.NextPromptSequence = checked(sequence + 1);
        Principal.QueueRevision = checked(Principal.QueueRevision + 1);
        var row = new InputDeliveryRow { Id = id, OwnerId = Principal.Id, Sequence = sequence, Text = text, Origin = JsonSerializer.Serialize(origin), Kind = origin.Kind, Diagnostic = diagnostic };
        tx.Insert(row);
        var prompt = new PromptQueueRow { PromptId = row.Id, OwnerId = Principal.Id, Sequence = sequence, State = PromptState.Pending };
        tx.Insert(prompt); Inputs[row.Id] = row; Pending.Add(prompt);
        return row;
    }
    internal void ReleaseBytes(InputDeliveryRow input, AttachmentOmission omission)
    {
        var attachments = AttachmentsOf(input.Id);
        // With no attachments, this returns early, so preview links are left untouched too.
        if (attachments.Length == 0) return;
        // The omission record is built from the attachment rows before they are deleted below.
        SessionRowCodec.SetOmittedAttachments(input, omission([.. attachments.Select(row => new ReleasedAttachment(SessionRowCodec.AttachmentKind(row), row.FileName, row.Index))]));
        foreach (var row in attachments) tx.Delete(row);
        var links = tx.All<PendingPreviewLinkRow>().Where(link => link.InputId == input.Id).ToArray();
        foreach (var link in links) tx.Delete(link);
        tx.ReleasePreviews(links.Select(link => link.PreviewId));
    }
}
}
