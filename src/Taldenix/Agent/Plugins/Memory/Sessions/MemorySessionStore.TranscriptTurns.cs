using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

// Another version's bodies of MemorySessionStore members, replaced in MemorySessionStore.ForksAndReplacements.cs; kept out of the build.
public sealed partial class MemorySessionStore
{

    public async Task<StoredTranscript> ReadTranscriptAsync(
        ConversationOwner owner, TranscriptPage page, string? toolFeature, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        // A transcript page needs a positive limit and a non-negative offset. For example, Limit
        // 20 with Offset 40 asks for the third page of twenty.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(page.Limit);
        ArgumentOutOfRangeException.ThrowIfNegative(page.Offset);
        var window = await CallAsync<TranscriptWindowArguments, TranscriptWindowDto>(
            "sessions.ReadTranscript", new(owner.Id, toolFeature, page.Limit, page.Offset), cancellationToken).ConfigureAwait(false);
        return new(window.Turns.Select(MessageOf).ToArray(), window.HasMore);
    }

    public async Task<StoredTurn> AppendTurnAsync(
        ConversationOwner owner, string role, string? text, Guid? inputId,
        InferencePayload? message, PeerMessageView? peer,
        string? plainText, CancellationToken cancellationToken = default)
    {
        var node = SessionRowCodec.PrepareTurn(owner.Id, role, text, inputId, message, peer, plainText);
        return SessionRowCodec.ReadTurn(Row<HistoryNodeRow>(await CallAsync<AppendTurnArguments, HistoryNodeRowDto>(
            "sessions.AppendTurn", new(DtoRows.Node(node)), cancellationToken).ConfigureAwait(false)));
    }
}
