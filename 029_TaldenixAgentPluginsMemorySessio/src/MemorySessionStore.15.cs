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
    /// <inheritdoc />
    public async Task<StoredTurn> AppendTurnAsync(ConversationOwner owner, string role, string text,
        InferencePayload? message = null, string? plainText = null, PeerMessageView? peer = null,
        Guid? inputId = null, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentException.ThrowIfNullOrWhiteSpace(role);
        ArgumentNullException.ThrowIfNull(text);
        // Assistant and tool nodes carry their content in the node itself, so an input message is
        // only accepted for other roles.
        if (message is not null && (role is "assistant" or "tool"))
            throw new ArgumentException("A response or tool result node holds its own content, not an input message.", nameof(message));

        var record = message is null ? null : new ChatMessageRow
        {
            Id = Guid.NewGuid(), Message = SessionRowCodec.PayloadText(message),
            MessageFormatKind = message.Format.Kind, MessageFormatVersion = message.Format.Version,
            PlainText = plainText
        };
        var node = new HistoryNodeRow
        {
            Id = Guid.NewGuid(), Role = role, Text = text,
            Peer = peer is null ? null : JsonSerializer.Serialize(peer), MessageId = record?.Id
        };
        var result = await CallAsync<AppendTurnArguments, AppendedTurn>(
            "sessions.AppendTurn", new AppendTurnArguments(owner.Id, Dto<HistoryNodeRowDto>(node),
            inputId, record is null ? null : Dto<ChatMessageRowDto>(record)), cancellationToken).ConfigureAwait(false);
        // Previews come back in service order and are sorted by Position so callers see them in
        // attachment order.
        return SessionRowCodec.ReadTurn(Row<HistoryNodeRow>(result.Node)) with
        {
            Previews = [.. result.Previews.OrderBy(static preview => preview.Position)
                .Select(DescribePreview)],
            AttachmentGrants = Grants(result.Grants)
        };
    }

    private async Task<StoredContextReplacement> PrepareReplacementCore(
        SessionTransaction tx, ContextReplacementRequest original, StoredExecutionContext captured,
        ContextCommitProposal? capturedProposal, CancellationToken token)
    {
        // The context is reread inside the transaction rather than trusting the captured copy, so
        // a context deleted since capture fails here with KeyNotFoundException before anything is
        // written.
        var current = (await tx.CallAsync<IdArguments, ContextResult>("sessions.ReadContext",
            new(original.ExecutionContextId), token).ConfigureAwait(false)).Context
            ?? throw new KeyNotFoundException("The replacement context does not exist.");
        await tx.ReadForkSourceAsync(new(current.Context.OwnerId,
            ExecutionContextId: original.ExecutionContextId), token).ConfigureAwait(false);
        // The selection revision must be present here; the null-forgiving Value throws if the
        // request carries none.
        RequireSelectedReplacement(tx, original.ExecutionContextId, original.ExpectedSelectionRevision!.Value);
        // At most one Prepared replacement may exist per execution context; a second prepare is
        // refused with a concurrency exception until the first is resolved, so callers can retry
        // rather than overwrite a pending one.
        if (tx.All<ContextReplacementRow>().Any(row =>
            row.ExecutionContextId == original.ExecutionContextId &&
            row.State == ContextReplacementState.Prepared))
            throw new SessionStoreConcurrencyException("An unresolved replacement already exists for this context.");

        // The captured state is committed first so the replacement row can reference the saved
        // checkpoint; the row and that commit are then written together in one transaction write.
        var commit = await PrepareCommitAsync(tx, captured, null, token).ConfigureAwait(false);
        var saved = ContextOf(await tx.CallAsync<CommitContextArguments, ContextStateDto>("sessions.CommitContext",
            new(commit, null), token).ConfigureAwait(false), captured.Context);
        var row = SessionRowCodec.WriteReplacement(saved, captured, capturedProposal);
        tx.Insert(row);
        await tx.WriteAsync("PrepareContextReplacement", token: token).ConfigureAwait(false);
        return SessionRowCodec.ReadReplacement(row, saved.Checkpoint, null);
    }

    /// <inheritdoc />
    public async Task<StoredQueueChange<StoredPromptInput>> EnqueueAsync(ConversationOwner owner, PromptInput input,
        InputOrigin origin, string operation, IReadOnlyList<PreparedAttachmentPreview> previews,
        CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateOwner(owner);
        ArgumentNullException.ThrowIfNull(input); ArgumentNullException.ThrowIfNull(input.Text);
        ArgumentNullException.ThrowIfNull(input.Attachments);
        cancellationToken.ThrowIfCancellationRequested();
        // Previews are checked against the attachment count before any attachment is read, so a
        // mismatch fails before the service is called.
        var prepared = SessionRowCodec.CapturePreviews(previews, input.Attachments.Count);
        // Each attachment keeps its list position as Index, which is what restores their order
        // after the service round trip.
        var attachments = input.Attachments.Select((attachment, index) =>
        {
            ArgumentNullException.ThrowIfNull(attachment);
            ArgumentException.ThrowIfNullOrWhiteSpace(attachment.FileName);
            if (!attachment.Kind.IsKnown) throw new ArgumentException("Unknown attachment kind.", nameof(input));
            return new InputAttachmentRow { Index = index, Kind = SessionRowCodec.AttachmentKindNumber(attachment.Kind),
                FileName = attachment.FileName, Data = attachment.Data.ToArray() };
        }).ToArray();
        var folder = await attachmentsFolder(cancellationToken).ConfigureAwait(false);
        var row = new InputDeliveryRow { Id = Guid.NewGuid(), OwnerId = owner.Id, Text = input.Text,
            Origin = JsonSerializer.Serialize(origin), Kind = origin.Kind, Provenance = SessionRowCodec.WriteProvenance(input.Provenance) };
        var records = prepared.Select(preview => Dto<PreviewRecordRowDto>(SessionRowCodec.WritePreview(preview.Preview))).ToArray();
        // Each preview is linked to the new delivery row by its Id, which is generated locally
        // before the call so links and row agree.
        var links = prepared.Select(preview => new PendingPreviewLinkRowDto(row.Id, preview.Preview.PreviewId)).ToArray();
        var result = await CallAsync<EnqueueArguments, EnqueuedInput>(operation,
            new(owner.Id, Dto<InputDeliveryRowDto>(row), attachments.Select(Dto<InputAttachmentRowDto>).ToArray(),
            records, links, folder), cancellationToken).ConfigureAwait(false);
        // Attachments are reordered by Index because the service result is not relied on to
        // preserve order.
        return new(owner, SessionRowCodec.ReadInput(Row<InputDeliveryRow>(result.Input),
            result.Attachments.Select(Row<InputAttachmentRow>).OrderBy(item => item.Index).ToArray()),
            QueueOf(result.Queue));
    }
}
