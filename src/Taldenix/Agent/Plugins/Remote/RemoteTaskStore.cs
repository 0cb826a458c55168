using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Remote;
using Taldenix.Persist;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// One background task in the host-side queue, as the store persists it.
/// </summary>
internal sealed record RemoteTaskRecord
{
    /// <summary>The phone's guid for the task.</summary>
    public required Guid TaskId { get; init; }

    /// <summary>The task's role in the host's queue.</summary>
    public required string Role { get; init; }

    /// <summary>The client that sent the request.</summary>
    public required string PeerClientId { get; init; }

    /// <summary>The peer's display name.</summary>
    public required string PeerName { get; init; }

    /// <summary>The project the task runs in.</summary>
    public required Guid ProjectId { get; init; }

    /// <summary>The session the task belongs to, if any.</summary>
    public Guid? SessionId { get; init; }

    /// <summary>The prompt carried by the task, or <see langword="null"/> until it starts.</summary>
    public Guid? PromptId { get; init; }

    /// <summary>The queue revision at the last decision.</summary>
    public long QueueRevision { get; init; }

    /// <summary>The session's current run, or <see langword="null"/> when idle.</summary>
    public Guid? RunId { get; init; }

    /// <summary>The sequence the run was started under.</summary>
    public long StartSequence { get; init; }

    /// <summary>The error reported at start, if any.</summary>
    public string? ErrorAtStart { get; init; }

    /// <summary>The session the task originated from, if any.</summary>
    public Guid? OriginSessionId { get; init; }

    /// <summary>The task's lifecycle state; <c>completed</c> and <c>failed</c> are terminal.</summary>
    public required string State { get; init; }

    /// <summary>The host's next per-task frame sequence; starts at 1.</summary>
    public long NextSequence { get; init; } = 1;

    /// <summary>Frames in send order that have not been acknowledged.</summary>
    public IReadOnlyList<RemoteTaskEventRecord> Pending { get; init; } = [];

    /// <summary>The most recent acknowledged frames.</summary>
    public IReadOnlyList<RemoteTaskEventRecord> Delivered { get; init; } = [];

    /// <summary>True once the task has completed or failed: the state never moves after that.</summary>
    [JsonIgnore]
    public bool Terminal => State is "completed" or "failed";
}

/// <summary>One outgoing frame the host has sent but the phone has not acknowledged.</summary>
/// <param name="Sequence">The per-task sequence the frame was sent under.</param>
/// <param name="Kind">The kind of frame.</param>
/// <param name="Text">The streaming text, for text frames.</param>
/// <param name="Prompt">The wire prompt, where the frame carries one.</param>
/// <param name="NotQueued">The failure text, where the frame reports one.</param>
internal sealed record RemoteTaskEventRecord(
    long Sequence,
    string Kind,
    string? Text,
    RemotePrompt? Prompt,
    string? NotQueued = null);

/// <summary>
/// <see cref="RemoteTaskRecord"/>s on the client's store: one object per task, under a name
/// derived from its id.
/// </summary>
internal sealed class RemoteTaskStore(IPersist persistence)
{
    /// <summary>The client store's name for the task queue.</summary>
    internal const string StoreName = "remote-tasks";

    private readonly IPersist persist = persistence;

    /// <summary>Every recorded task; a record that cannot be read is skipped.</summary>
    public async Task<IReadOnlyList<RemoteTaskRecord>> LoadAllAsync(CancellationToken cancellationToken)
    {
        List<RemoteTaskRecord> records = [];
        // An empty prefix lists every object in the store.
        IReadOnlyList<string> names = await this.persist
            .EnumerateAsync(StoreName, string.Empty, cancellationToken).ConfigureAwait(false);
        foreach (string name in names)
        {
            // Only names ending in .json are read, so other objects kept in the same store are
            // skipped without being parsed.
            if (!name.EndsWith(".json", StringComparison.Ordinal))
            {
                continue;
            }

            string? text = await this.persist.ReadStringAsync(StoreName, name, cancellationToken).ConfigureAwait(false);
            // A name listed but already gone reads as null and is skipped. Deserialize returns
            // null for a file whose text is the JSON literal null.
            RemoteTaskRecord? record;
            try
            {
                record = text is null
                    ? null
                    : JsonSerializer.Deserialize<RemoteTaskRecord>(text, RemoteJson.Options);
            }
            catch (JsonException)
            {
                record = null;
            }
            // Records keep the store's listing order; callers must not assume any ordering by id
            // or state.
            if (record is not null)
            {
                records.Add(record);
            }
        }

        return records;
    }

    /// <summary>Records <paramref name="record"/> over any earlier record for the task.</summary>
    public Task SaveAsync(RemoteTaskRecord record, CancellationToken cancellationToken) =>
        this.persist.SaveStringAsync(
            StoreName,
            AssetName(record.TaskId),
            JsonSerializer.Serialize(record, RemoteJson.Options),
            cancellationToken);

    /// <summary>Removes the record for <paramref name="taskId"/>.</summary>
    public Task DeleteAsync(Guid taskId, CancellationToken cancellationToken) =>
        this.persist.DeleteAsync(StoreName, AssetName(taskId), cancellationToken);

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. For example,
    /// 00000000-0000-0000-0000-000000000001 becomes 00000000000000000000000000000001.json. The name
    /// depends only on the id, so SaveAsync overwrites the task's earlier record.
    /// </summary>
    internal static string AssetName(Guid taskId) => $"{taskId:N}.json";
}
