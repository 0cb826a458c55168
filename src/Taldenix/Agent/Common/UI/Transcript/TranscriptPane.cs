using Avalonia.Controls;
using Avalonia.Media;

using Taldenix.Agent.Common.UI.Controls;

using static Taldenix.Agent.Common.UI.Controls.Forms;

namespace Taldenix.Agent.Common.UI.Transcript;

/// <summary>One retained scrolling transcript.</summary>
public sealed class TranscriptPane
{
    private readonly TranscriptContext context;
    private readonly TranscriptActions actions;
    private readonly Action<TranscriptAnchor> scrolled;
    private readonly Func<CancellationToken, Task<bool>> loadOlder;
    private readonly Action release;
    private readonly TranscriptAnchor start;
    private readonly NewestButton newest;
    private readonly TextBlock older = Text("Loading earlier turns",
        "transcript-older-loading");
    /// <summary>Creates and places one retained scrolling transcript.</summary>
    public TranscriptPane(Guid sessionId, TranscriptContext context,
        TranscriptActions actions, TranscriptAnchor start,
        Action<TranscriptAnchor> scrolled,
        Func<CancellationToken, Task<bool>> loadOlder, Action release)
    {
        SessionId = sessionId;
        this.context = context;
        this.actions = actions;
        this.start = start;
        this.scrolled = scrolled;
        // The wrapper turns a failed load into a warning and a false result, so the scroll
        // supervisor never sees the exception; cancellation still propagates so a detached pane
        // stops quietly.
        this.loadOlder = async cancellationToken =>
        {
            try { return await loadOlder(cancellationToken); }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                await context.Warn("Earlier transcript turns could not be loaded. " + error.Message);
                return false;
            }
        };
        this.release = release;
        List = new TranscriptList(context, actions);
        older.IsVisible = false;
        var content = new StackPanel();
        content.Classes.Add("transcript-messages");
        content.Children.Add(older);
        content.Children.Add(List);
        var ledger = new ScrollViewer
        {
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives
                .ScrollBarVisibility.Disabled,
            Content = content
        };
        var copyable = new TextSelectionScope { Child = ledger };
        // The lambda reads Scroll when clicked, not now, so assigning Scroll on the next line is
        // early enough.
        newest = new NewestButton(() => Scroll.Latest());
        Scroll = new TranscriptScroll(ledger, newest, copyable);
        // The button is added after the transcript so it draws over it in the same grid cell.
        View = new Grid { Children = { copyable, newest } };
    }
    /// <summary>The session represented by this pane.</summary>
    public Guid SessionId { get; }
    /// <summary>The Avalonia control displayed while this pane is active.</summary>
    public Control View { get; }
    /// <summary>The retained row list.</summary>
    public TranscriptList List { get; }
    /// <summary>The retained style-essential scroll supervisor.</summary>
    public TranscriptScroll Scroll { get; }
    /// <summary>Gets or sets whether this pane owns visible viewport space.</summary>
    public bool Shown { get => View.IsVisible; set => View.IsVisible = value; }
    /// <summary>Sets the working cue directly without rebinding the row ledger.</summary>
    public bool Working { set => newest.Working = value; }
    /// <summary>Sets whether this pane currently has older work in flight.</summary>
    public bool LoadingOlder { set => older.IsVisible = value; }
    /// <summary>Places a newly created pane immediately once it has a real viewport.</summary>
    public void Place() => Scroll.Attach(List, SessionId.ToString("D"), start,
        scrolled, loadOlder, release);
    /// <summary>Releases retained rows, streaming subscriptions and viewport observers.</summary>
    public void Release()
    {
        // Rows are released before the pending edits are cancelled; the loop below still reads
        // List.Rows and skips null entries.
        List.ReleaseRows();
        if (actions.CancelEdit is { } cancel)
            foreach (var edited in List.Rows)
                if (edited?.Editing is { } draft && edited.Waiting is { } waiting)
                    _ = CancelAsync(context, cancel, waiting.PromptId, draft.Handle);
        Scroll.Detach();
        // The image cache is disposed last, after the viewport observers are detached.
        context.Images.Dispose();
    }
    internal static async Task CancelAsync(TranscriptContext context,
        Func<Guid, object, Task> cancel, Guid promptId, object handle)
    {
        // Failures become a warning instead of escaping the discarded task, where they would go
        // unobserved.
        try { await cancel(promptId, handle); }
        catch (Exception error) when (error is not OperationCanceledException)
        { await context.Warn("The edit of a queued message could not be cancelled. " + error.Message); }
    }
}
