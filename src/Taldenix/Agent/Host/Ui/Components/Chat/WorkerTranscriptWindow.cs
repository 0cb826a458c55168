/*
 * Keeps a bounded, ordered transcript for one worker, merged from successive snapshots.
 * ApplyLatest takes newer publications, and CaptureOlder records a fence that ApplyOlder checks
 * before merging an older page. Both paths merge messages into an id-keyed store, then Rebuild
 * adds live messages, sorts and trims them. An epoch counter moves on context changes, applied
 * pages and trims, so any fence captured earlier stops matching.
 */
using Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

internal sealed class WorkerTranscriptWindow
{
    internal const int MaximumMessages = 1000;
    /// <summary>
    /// Keyed by Id, so a later message with the same id replaces the earlier one; messages without
    /// an Id never enter this store.
    /// </summary>
    private readonly Dictionary<Guid, ChatMessage> stored = new();
    private long epoch;
    /// <summary>
    /// True only while ApplyOlder runs Rebuild, where it decides which messages trimming keeps.
    /// </summary>
    private bool readingOlder;
    internal IReadOnlyList<ChatMessage> Messages { get; private set; } = Array.Empty<ChatMessage>();
    internal WorkerViewSnapshot? Current { get; private set; }
    internal long? NextCursor { get; private set; }
    /// <summary>
    /// Compares each sequenced message with the next one, skipping null sequences; for example,
    /// sequences 4, 5, 7 give the pair (5, 7), and since 7 &gt; 6 the result is true.
    /// </summary>
    internal bool HasGap => Messages
        .Where(message => message.Sequence is not null)
        .Select(message => message.Sequence!.Value)
        .Zip(
            Messages
                .Where(message => message.Sequence is not null)
                .Select(message => message.Sequence!.Value)
                .Skip(1),
            (before, after) => after > before + 1)
        .Any(gap => gap);
    internal int Offset => Messages.FirstOrDefault(message => message.Sequence is not null)?.Sequence
        ?? Current?.Live?.MessageOffset
        ?? 0;

    /// <summary>
    /// Returns null until a snapshot has been applied and a cursor exists.
    /// </summary>
    internal PageFence? CaptureOlder() => Current is { } current && NextCursor is { } cursor
        ? new PageFence(
            current.Worker.Id,
            current.PublisherId,
            current.Live?.RuntimeId,
            current.Live?.RunId,
            current.Worker.CurrentTurn.Number,
            epoch,
            cursor)
        : null;

    internal bool ApplyLatest(WorkerViewSnapshot incoming)
    {
        if (Current is { } current)
        {
            if (incoming.Worker.Id != current.Worker.Id) throw new InvalidOperationException("A transcript window has one worker owner.");
            // A snapshot from the same publisher whose sequence is not higher is stale or a
            // duplicate, so it is ignored.
            if (incoming.PublisherId == current.PublisherId
                && incoming.PublicationSequence <= current.PublicationSequence) return false;
            // A different publisher, runtime, run or turn bumps the epoch, so fences for older
            // pages already in flight are rejected.
            if (incoming.PublisherId != current.PublisherId
                || incoming.Live?.RuntimeId != current.Live?.RuntimeId
                || incoming.Live?.RunId != current.Live?.RunId
                || incoming.Worker.CurrentTurn.Number != current.Worker.CurrentTurn.Number)
            {
                epoch++;
            }
        }
        else
        {
            // The cursor is set only from the first snapshot; later snapshots leave it unchanged.
            NextCursor = incoming.NextCursor;
        }

        Current = incoming;
        Merge(incoming.Transcript);
        Rebuild();
        return true;
    }

    internal bool ApplyOlder(WorkerViewSnapshot incoming, PageFence fence)
    {
        // Any mismatch means the page answers an outdated request, so it is dropped.
        if (Current is not { } current
            || epoch != fence.Epoch
            || NextCursor != fence.Cursor
            || incoming.Worker.Id != fence.WorkerId
            || current.Worker.Id != fence.WorkerId
            || incoming.PublisherId != fence.PublisherId
            || current.PublisherId != fence.PublisherId
            || incoming.Live?.RuntimeId != fence.RuntimeId
            || current.Live?.RuntimeId != fence.RuntimeId
            || incoming.Live?.RunId != fence.RunId
            || current.Live?.RunId != fence.RunId
            || incoming.Worker.CurrentTurn.Number != fence.Turn
            || current.Worker.CurrentTurn.Number != fence.Turn)
        {
            return false;
        }

        readingOlder = true;
        Merge(incoming.Transcript);
        NextCursor = incoming.NextCursor;
        Rebuild();
        readingOlder = false;
        // Bumping the epoch means the same fence cannot be applied a second time.
        epoch++;
        return true;
    }

    private void Merge(IEnumerable<ChatMessage> messages)
    {
        foreach (var message in messages) if (message.Id is { } id) stored[id] = message;
    }

    private void Rebuild()
    {
        Merge(Current?.Live?.Messages ?? Array.Empty<ChatMessage>());
        // Under the default nullable comparer, messages with a null Sequence sort before all
        // others.
        var ordered = stored.Values
            .OrderBy(message => message.Sequence)
            .ThenBy(message => message.Id)
            .ToArray();
        if (ordered.Length > MaximumMessages)
        {
            // For example, with 1,050 messages a latest update keeps indexes 50–1049, while an
            // older read keeps 0–799 and 850–1049.
            var kept = (readingOlder
                    ? ordered.Take(800).Concat(ordered.TakeLast(200)).ToArray()
                    : ordered[^MaximumMessages..])
                .Select(message => message.Id!.Value)
                .ToHashSet();
            // The keys are copied to an array first, so the dictionary is not changed while it is
            // being enumerated.
            foreach (var id in stored.Keys.Where(id => !kept.Contains(id)).ToArray()) stored.Remove(id);
            ordered = readingOlder
                ? ordered.Take(800).Concat(ordered.TakeLast(200)).ToArray()
                : ordered[^MaximumMessages..];
            NextCursor = ordered[0].Sequence;
            epoch++;
        }
        // Live messages without ids are appended after the ordered ones, and TakeLast then keeps
        // the newest 1,000 of the combined list.
        var unsequenced = Current?.Live?.Messages.Where(message => message.Id is null)
            ?? Array.Empty<ChatMessage>();
        Messages = ordered
            .Concat(unsequenced)
            .TakeLast(MaximumMessages)
            .ToArray();
    }

    internal sealed record PageFence(
        Guid WorkerId,
        Guid PublisherId,
        Guid? RuntimeId,
        Guid? RunId,
        long Turn,
        long Epoch,
        long Cursor);
}
