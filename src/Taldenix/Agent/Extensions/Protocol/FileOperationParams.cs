using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>
/// The <c>filesystem.write</c> request: the open write handle's <c>HandleId</c>, the <c>Path</c> it resolved
/// (echoed back so the worker can confirm it), the whole content, and the write options.
/// </summary>
public sealed record FileWriteParams(Guid HandleId, string Path, byte[] Data, FileWriteOptions Options);

/// <summary>One conditional write on the wire, the arguments for FileWriter.WriteIfMatchAsync.</summary>
public sealed record ConditionalFileWriteWire(
    string Path,
    string ExpectedHash,
    byte[] ContentBase64,
    bool CreateParents,
    int? Mode);

/// <summary>The handle's held batch on the wire, in the order the daemon will apply it.</summary>
public sealed record ConditionalWriteBatchParams(
    Guid HandleId,
    IReadOnlyList<ConditionalFileWriteWire> Writes);

/// <summary>
/// The size ceiling for one conditional batch request, checked identically by the daemon and the worker so
/// neither has to send a message the other would refuse. Content is base64 inside JSON, so the wire form runs
/// about a third larger than this.
/// </summary>
public static class ConditionalWriteBatchLimit
{
    /// <summary>
    /// 16 * 1024 * 1024 is 16,777,216 and fits in int arithmetic before widening to long.
    /// </summary>
    public const long MaxContentBytes = 16 * 1024 * 1024;

    public const string Reason = "The writes carry more than 16 MiB of content, the limit for one request.";

    /// <summary>
    /// The whole batch refused because it carries too much, or null when it fits. This is a statement about
    /// one message, not a match, so the writes are refused rather than reported as PathMissing.
    /// </summary>
    public static ConditionalWriteBatchResult? RefuseOversized(IReadOnlyList<ConditionalFileWrite> writes)
    {
        // Null checks run before the size sum, which would otherwise throw a
        // NullReferenceException from inside the lambda instead of naming the bad argument.
        ArgumentNullException.ThrowIfNull(writes);
        foreach (var write in writes)
        {
            ArgumentNullException.ThrowIfNull(write);
            ArgumentNullException.ThrowIfNull(write.Content);
        }

        // Summed as long so that many large contents cannot overflow an int total. A batch of
        // exactly 16 MiB (16,777,216 bytes) still fits; one byte more refuses every write in it.
        if (writes.Sum(write => (long)write.Content.Length) <= MaxContentBytes)
        {
            return null;
        }

        // An empty list sums to zero and returns null above, so a refusal always carries at least
        // one item.
        var results = new List<ConditionalWriteItem>();
        // Every write gets its own item in input order, so each entry lines up with the request it
        // answers and none is reported as applied.
        results.AddRange(writes.Select(write => new ConditionalWriteItem(
            write.Path,
            ConditionalWriteOutcome.Refused,
            null,
            null,
            Reason,
            ConditionalWriteRefusal.RequestTooLarge)));
        return new ConditionalWriteBatchResult(results.AsReadOnly());
    }
}

/// <summary>
/// The <c>filesystem.transfer</c> request: the open write handle's <c>HandleId</c> plus the source and
/// destination paths.
/// </summary>
public sealed record FileTransferParams(Guid HandleId, string Source, string Destination);

/// <summary>The <c>filesystem.mode</c> request: the open write handle, its resolved path, and the new mode bits.</summary>
public sealed record FileModeParams(Guid HandleId, string Path, int Mode);

/// <summary>The result of a filesystem operation.</summary>
public sealed record FileOperationResult(FileOperationOutcome Outcome);

/// <summary>The <c>filesystem.watch</c> request: the open write handle's <c>HandleId</c> plus the watch request.</summary>
public sealed record FileWatchParams(Guid HandleId, FileWatchRequest Request);
