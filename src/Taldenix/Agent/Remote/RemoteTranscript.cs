/*
 * Records for remote transcript paging: a read request, the entries it returns, and the page with
 * cursors for further reads; plus watch and send messages.
 */
using System.Text.Json;

namespace Taldenix.Agent.Remote;

public sealed record RemoteTranscriptRead(
    Guid SessionId,
    long? BeforeSequence,
    int Limit,
    Guid TransferId)
{
    public const int MaxLimit = 50;
    /// <summary>
    /// Init-only, so it can only be set with an object initializer, not the positional constructor.
    /// </summary>
    public long? AfterSequence { get; init; }
    public bool IncludeLive { get; init; }
}

public sealed record RemoteEntry(
    Guid Id,
    long Sequence,
    string Role,
    string Text,
    IReadOnlyList<RemoteFileLink> Files)
{
    /// <summary>
    /// Defaults to an undefined JsonElement when never initialized.
    /// </summary>
    public JsonElement Stored { get; init; }
}

public sealed record RemoteTranscript(IReadOnlyList<RemoteEntry> Entries, long? NextBeforeSequence)
{
    public long? NextAfterSequence { get; init; }
    /// <summary>
    /// Null when no live update accompanies this page.
    /// </summary>
    public RemoteSessionUpdate? Live { get; init; }
}

public sealed record RemoteSessionWatch(Guid SessionId, long? AfterSequence);

public sealed record RemoteSessionSend(Guid SessionId, string Text, IReadOnlyList<Guid> UploadIds);
