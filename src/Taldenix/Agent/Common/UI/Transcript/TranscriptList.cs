/*
 * Keeps a collection of transcript rows in step with the latest messages, streaming answer and
 * prompt queue, and reuses row objects by key so that their views survive refreshes.
 * TranscriptList.Show first builds the wanted rows in display order, each as a key, a kind and an
 * update action. It then drops rows that are no longer wanted, and moves or inserts the rest to
 * match that order before applying each action. A TranscriptRow bumps its Version and raises
 * Changed only when an update actually differs. Rows that leave the list are marked unavailable
 * first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Taldenix.Agent.Common.UI.Errors;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Taldenix.Agent.Common.UI.Transcript;

/// <summary>
/// Being a record, two drafts with equal members compare equal, and Editing relies on that to skip
/// needless notices; the list members still compare by reference.
/// </summary>
internal sealed record QueuedDraft(string Text, IReadOnlyList<int> Kept,
    object? Handle, string OriginalText, IReadOnlyList<int> OriginalKept, bool Ended = false);

public sealed class TranscriptRow(string key, TranscriptRowKind kind)
{
    internal Guid? ResponseId { get; set; }
    /// <summary>
    /// Counts the changes that were applied. Only Set increments it, so Adopt and the plain setters
    /// leave it unchanged.
    /// </summary>
    internal int Version { get; private set; }
    /// <summary>
    /// Assigned by the update actions in Show; streaming and queued rows get int.MaxValue instead
    /// of a layout position.
    /// </summary>
    internal int Position { get; set; }

    public string Key { get; private set; } = key;
    public TranscriptRowKind Kind { get; private set; } = kind;
    public TranscriptMessage? Message { get; private set; }
    public IReadOnlyList<TranscriptMessage> Activity { get; private set; } = [];
    public bool Live { get; private set; }
    public string Progress { get; private set; } = string.Empty;
    public string Streaming { get; private set; } = string.Empty;
    public TranscriptWaiting? Waiting { get; private set; }
    public string? Refusal { get; private set; }
    public bool CanSteer { get; private set; }
    public bool CanSteerFiles { get; private set; }
    public bool Expanded { get; set; }

    QueuedDraft editing = null!;
    internal QueuedDraft? Editing
    {
        get => editing;
        set => Set(editing == value, () => editing = value!);
    }
    bool available = true;
    /// <summary>
    /// Cleared when the list removes or releases the row; setting it raises no Changed event.
    /// </summary>
    internal bool Available
    {
        get => available;
        set => available = value;
    }
    public event EventHandler? Changed;

    internal void ShowMessage(TranscriptMessage message)
        => Set(Message == message, () => Message = message);

    /// <summary>
    /// The activity is compared element by element with SequenceEqual, so a fresh list holding the
    /// same messages causes no change.
    /// </summary>
    internal void ShowActivity(IReadOnlyList<TranscriptMessage> messages, bool live, string progress)
        => Set(Activity.SequenceEqual(messages) && Live == live && Progress == progress,
            () =>
            {
                Activity = messages;
                Live = live;
                Progress = progress;
            });

    internal void ShowStreaming(string text)
        => Set(Streaming == text, () => Streaming = text);

    /// <summary>
    /// Turns a streaming row into the row of a saved message while keeping the same instance, and
    /// with it the same view. It bypasses Set, so nothing is notified here; the later update action
    /// in Show supplies the message.
    /// </summary>
    internal void Adopt(string messageKey)
    {
        Key = messageKey;
        Kind = TranscriptRowKind.Message;
        ResponseId = null;
    }

    internal void ShowQueued(TranscriptWaiting prompt, string? refusal, bool canSteer, bool canSteerFiles)
        => Set(Waiting == prompt && Refusal == refusal && CanSteer == canSteer && CanSteerFiles == canSteerFiles,
            () =>
            {
                Waiting = prompt;
                Refusal = refusal;
                CanSteer = canSteer;
                CanSteerFiles = canSteerFiles;
            });

    /// <summary>
    /// Every display update goes through here: when same is true nothing runs, and otherwise the
    /// change is applied, Version rises and Changed fires. Calling ShowStreaming("ab") twice raises
    /// Version only once.
    /// </summary>
    void Set(bool same, Action change)
    {
        if (same)
        {
            return;
        }
        change();
        Version++;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class TranscriptList : UserControl
{
    /// <summary>
    /// Layout keys must be (string, int) tuples, and ("message", 3) becomes "message-3". Invariant
    /// culture keeps the number format fixed, and any other key throws ArgumentException.
    /// </summary>
    internal static string RowId(object key) => key is ValueTuple<string, int>(string kind, int index)
        ? string.Create(CultureInfo.InvariantCulture, $"{kind}-{index}")
        : throw new ArgumentException("A transcript row key is a kind and an index.", nameof(key));
    const string StreamingKey = "streaming";
    const string NoLongerWaitingNotice = "This message is no longer waiting in the queue.";
    readonly TranscriptContext context;
    readonly TranscriptActions actions;
    readonly ObservableCollection<TranscriptRow> rows = [];

    public TranscriptList(TranscriptContext context, TranscriptActions actions)
    {
        this.context = context;
        this.actions = actions;
        // Each row is wrapped in a UiRegion whose label depends on its kind. The final false turns
        // off recycling of built views, so each view stays tied to the row it was made for.
        Items = new ItemsControl
        {
            ItemsSource = rows,
            ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel()),
            ItemTemplate = new FuncDataTemplate<TranscriptRow>((row, _) => row is null
                ? null
                : new UiRegion(row.Kind == TranscriptRowKind.Queued ? "Queued prompt" : "Transcript row",
                    () => new TranscriptRowView(row, context, actions)), false)
        };
        Items.Classes.Add("transcript-content");
        Content = Items;
    }

    public ItemsControl Items { get; }
    public IReadOnlyList<TranscriptRow> Rows => rows;

    /// <summary>
    /// The order of the list is the display order: layout entries, then the streaming draft, then
    /// queued prompts, then edited drafts whose prompt left the queue. Rows are identified by key
    /// and kind together.
    /// </summary>
    public void Show(IReadOnlyList<TranscriptMessage> messages, string reasoning,
        bool busy, int offset, string streaming, string progress, Guid? activeResponseId,
        IReadOnlyList<TranscriptWaiting> waiting, IReadOnlyDictionary<Guid, string> refusals,
        bool canSteer, bool canSteerFiles)
    {
        var list = new List<(string Key, TranscriptRowKind Kind, Action<TranscriptRow> Show)>();
        // Maps each response id to the first assistant message row carrying it, since TryAdd
        // ignores later ones. It is used to hand a vanished streaming row to its saved message.
        var assistantRows = new Dictionary<Guid, string>();
        foreach (var entry in TranscriptLayout.Build(messages, reasoning, busy, offset))
        {
            if (entry.Activity is { } activity)
            {
                // ToList snapshots the activity, and the entry values are read into locals before
                // the closure captures them.
                var shown = activity.ToList();
                var live = entry.Live; var position = entry.Position;
                list.Add((RowId(entry.Key), TranscriptRowKind.Activity, item =>
                {
                    item.Position = position;
                    // Only the live activity row shows the progress text; the others get an empty
                    // string.
                    item.ShowActivity(shown, live, live ? progress : string.Empty);
                }));
                continue;
            }
            var message = entry.Message!;
            var messagePosition = entry.Position;
            list.Add((RowId(entry.Key), TranscriptRowKind.Message, item =>
            {
                item.Position = messagePosition;
                item.ShowMessage(message);
            }));
            if (message is { Role: "assistant", ResponseId: { } messageResponse })
            {
                assistantRows.TryAdd(messageResponse, RowId(entry.Key));
            }
        }
        // The streaming answer is keyed by its response; once a saved message carries
        // that response, the draft is hidden and its row is handed to the saved one.
        var visible = activeResponseId is { } selected
            && messages.Any(message => message.ResponseId == selected)
            ? ""
            : streaming;
        if (visible.Length > 0)
        {
            // With no active response the key is just "streaming:", so drafts without an id share
            // one row.
            list.Add(($"streaming:{activeResponseId}", TranscriptRowKind.Streaming, item =>
            {
                item.ResponseId = activeResponseId;
                item.Position = int.MaxValue;
                item.ShowStreaming(visible);
            }));
        }
        // Queued rows come last, keyed by their prompt.
        foreach (var prompt in waiting)
        {
            list.Add((prompt.PromptId.ToString("D"), TranscriptRowKind.Queued, item =>
            {
                item.Position = int.MaxValue;
                item.ShowQueued(prompt, refusals.GetValueOrDefault(prompt.PromptId),
                    canSteer, canSteerFiles);
            }));
        }
        // A row still being edited stays after its prompt has left the queue, with a notice.
        foreach (var row in rows.Where(row => row.Kind == TranscriptRowKind.Queued
            && row.Editing is not null && row.Waiting is not null
            && waiting.All(prompt => prompt.PromptId != row.Waiting.PromptId)))
        {
            // Such a row is listed under its old key with the notice and with steering off. Its
            // Position is left as it was.
            var prompt = row.Waiting!;
            list.Add((row.Key, TranscriptRowKind.Queued,
                item => item.ShowQueued(prompt, NoLongerWaitingNotice, false, false)));
        }
        // Holds the wanted (key, kind) pairs; rows outside this set are removed below.
        var shownKeys = new HashSet<(string Key, TranscriptRowKind Kind)>(
            list.Select(item => (item.Key, item.Kind)));
        foreach (var row in rows.Where(row => row.Kind == TranscriptRowKind.Streaming
            && !shownKeys.Contains((row.Key, row.Kind))).ToArray())
        {
            // A streaming row that is no longer shown is adopted by the assistant message of the
            // same response, unless a message row with that key already exists. After Adopt its
            // new key is in shownKeys, so it survives removal and is matched below. For example,
            // with assistantRows[R] = "message-4" and no "message-4" row, the row "streaming:R"
            // becomes that message row.
            if (row.ResponseId is { } responseId && assistantRows.TryGetValue(responseId, out var reply)
                && rows.All(item => item.Key != reply || item.Kind != TranscriptRowKind.Message))
            {
                row.Adopt(reply);
            }
        }
        // Walking backwards lets RemoveAt run without shifting rows that are not yet checked.
        for (var index = rows.Count - 1; index >= 0; index--)
        {
            if (!shownKeys.Contains((rows[index].Key, rows[index].Kind)))
            {
                rows[index].Available = false;
                rows.RemoveAt(index);
            }
        }
        // Rows before index already match the list, so the search starts at index. With rows [A,
        // B] and list [B, A, C], B found at 1 moves to 0, A is already at 1, and C is missing so
        // it is inserted at 2.
        for (var index = 0; index < list.Count; index++)
        {
            var (key, kind, show) = list[index];
            var existing = -1;
            for (var search = index; search < rows.Count; search++)
            {
                if (rows[search].Key == key && rows[search].Kind == kind)
                {
                    existing = search;
                    break;
                }
            }
            if (existing < 0)
            {
                // A new row gets its data before insertion, so the template first builds it
                // already filled.
                var row = new TranscriptRow(key, kind);
                show(row);
                rows.Insert(index, row);
            }
            else
            {
                if (existing != index)
                {
                    rows.Move(existing, index);
                }
                // Reused rows get their update too, and Set skips those whose data is unchanged.
                show(rows[index]);
            }
        }
    }

    /// <summary>
    /// Every row is marked unavailable before the collection is emptied.
    /// </summary>
    public void Clear()
    {
        ReleaseRows();
        rows.Clear();
    }

    /// <summary>
    /// Flags every row unavailable but leaves them in the collection.
    /// </summary>
    internal void ReleaseRows()
    {
        foreach (var row in rows)
        {
            row.Available = false;
        }
    }
}
