/*
 * Stores one prompt input in a session queue. The owner and input are validated, and the
 * attachments and previews are turned into rows. Everything goes to the store in a single call
 * named by the operation argument, and the stored input is then read back from that call's result
 * together with the queue it joined.
 */
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts.Sessions;
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

public sealed partial class MemorySessionStore : ISessionStore, IUsageStore, ICoreDataStoreOpening, ICoreDataStore,
    IAsyncDisposable, IDataStoreHolder, ISessionHistoryClearing
{
    private async Task<StoredQueueChange<StoredPromptInput>> EnqueueCoreAsync(string operation, ConversationOwner owner,
        PromptInput input, InputOrigin origin, IReadOnlyList<PreparedAttachmentPreview>? previews,
        CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(input); ArgumentNullException.ThrowIfNull(input.Text);
        ArgumentNullException.ThrowIfNull(input.Attachments);
        cancellationToken.ThrowIfCancellationRequested();
        var prepared = SessionRowCodec.CapturePreviews(previews, input.Attachments.Count);
        // Each row keeps its position in input.Attachments as Index, so the order can be rebuilt
        // when the result is read back below.
        var attachments = input.Attachments.Select((attachment, index) =>
        {
            ArgumentNullException.ThrowIfNull(attachment);
            ArgumentException.ThrowIfNullOrWhiteSpace(attachment.FileName);
            // Unknown kinds are rejected before any store work, with the error reported against
            // the input parameter.
            if (!attachment.Kind.IsKnown) throw new ArgumentException("Unknown attachment kind.", nameof(input));
            return new InputAttachmentRow { Index = index, Kind = SessionRowCodec.AttachmentKindNumber(attachment.Kind),
                FileName = attachment.FileName, Data = attachment.Data.ToArray() };
        }).ToArray();
        var folder = await attachmentsFolder(cancellationToken).ConfigureAwait(false);
        // A fresh Guid is made on each call, so enqueueing the same input twice yields two
        // separate deliveries.
        var row = new InputDeliveryRow { Id = Guid.NewGuid(), OwnerId = owner.Id, Text = input.Text,
            Origin = JsonSerializer.Serialize(origin), Kind = origin.Kind, Provenance = SessionRowCodec.WriteProvenance(input.Provenance) };
        var records = prepared.Select(preview => Dto<PreviewRecordRowDto>(SessionRowCodec.WritePreview(preview.Preview))).ToArray();
        // Links are built from row, so the row and its Id must exist before them.
        var links = prepared.Select(preview => PreviewLink(row, preview)).ToArray();
        var result = await CallAsync<EnqueueArguments, EnqueuedInput>(operation,
            new(owner.Id, Dto<InputDeliveryRowDto>(row), attachments.Select(Dto<InputAttachmentRowDto>).ToArray(),
            records, links, folder), cancellationToken).ConfigureAwait(false);
        // Attachments are sorted by Index rather than relying on the order of result.Attachments.
        return new(owner, SessionRowCodec.ReadInput(Row<InputDeliveryRow>(result.Input),
            result.Attachments.Select(Row<InputAttachmentRow>).OrderBy(item => item.Index).ToArray()),
            QueueOf(result.Queue));
    }
}
