/*
 * Records a queued user input for a conversation in one save, together with its attachments,
 * previews, preview links and an optional attachments folder. Only after that save succeeds does
 * it write preview snapshot files from the saved attachment bytes. The returned EnqueuedInput
 * pairs the new input and attachments with a queue snapshot read after the save.
 */
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    public async Task<EnqueuedInput> EnqueueAsync(Call call, EnqueueArguments args)
    {
        SessionRow conversation = await call.OwnerAsync(
            args.OwnerId,
            $"Conversation {args.OwnerId} does not exist.")
            .ConfigureAwait(false);
        // The owner lookup above throws with its message when the conversation is missing; this
        // second check rejects a conversation that exists but is not available.
        if (!await AvailableAsync(call, conversation.Id).ConfigureAwait(false))
        {
            throw Fail.Invalid("Cannot enqueue user input for an archived conversation.");
        }
        InputDeliveryRow input = AppendQueuedInput(call, conversation,
            RowMap.Entity<InputDeliveryRow>(args.Input));
        // The activity sequence is assigned after AppendQueuedInput has added the row, so the
        // number comes from the conversation's state before this save.
        input.ActivitySequence = await NextActivityAsync(call, conversation.Id)
            .ConfigureAwait(false);
        // Materialised once, so the same entity instances are both added to the context and
        // searched below for snapshot bytes.
        InputAttachmentRow[] attachments = args.Attachments
            .Select(RowMap.Entity<InputAttachmentRow>)
            .ToArray();
        call.Set<InputAttachmentRow>().AddRange(attachments);
        call.Set<PreviewRecordRow>().AddRange(args.Previews.Select(RowMap.Entity<PreviewRecordRow>));
        call.Set<PendingPreviewLinkRow>().AddRange(args.Links.Select(RowMap.Entity<PendingPreviewLinkRow>));
        if (args.AttachmentsFolder is not null)
        {
            // SingleAsync throws unless exactly one store identity row exists.
            StoreIdentityRow identity = await call.Set<StoreIdentityRow>()
                .SingleAsync(call.Token)
                .ConfigureAwait(false);
            identity.AttachmentsFolder = args.AttachmentsFolder;
        }
        // Snapshot files are written only after this save, so a failed save leaves no files
        // behind, while a failed file write leaves the saved rows in place.
        await call.SaveAsync().ConfigureAwait(false);
        foreach (PendingPreviewLinkRowDto link in args.Links)
        {
            // A link writes a file only when its preview has a snapshot path and an attachment's
            // Index equals the link's Position; otherwise it is skipped silently, and on duplicate
            // ids the first match wins.
            PreviewRecordRowDto? preview = args.Previews.FirstOrDefault(preview => preview.Id == link.PreviewId);
            string? snapshotPath = preview?.SnapshotPath;
            if (snapshotPath is null)
            {
                continue;
            }
            InputAttachmentRow? attachment = attachments.FirstOrDefault(attachment => attachment.Index == link.Position);
            if (attachment is null)
            {
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(snapshotPath)!);
            await File.WriteAllBytesAsync(snapshotPath, attachment.Data, call.Token)
                .ConfigureAwait(false);
        }
        return new EnqueuedInput(
            RowMap.Dto<InputDeliveryRowDto>(input),
            RowMap.Dtos<InputAttachmentRowDto>(attachments),
            await QueueAsync(call, conversation.Id).ConfigureAwait(false));
    }
}
