using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Transcript;
using Taldenix.Agent.Host.Core;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>
/// The session views' transcripts, one per conversation. Each was built over a row range read at the view's earlier open, so
/// it keeps its pane while that range is unchanged and rebuilds when the range has moved; any pane whose session's view closed
/// is released, or its file held forever.
/// </summary>
internal sealed class TranscriptPanes
{
    /// <summary>
    /// Keyed by session; the stored history start is the range the pane was built over, compared on
    /// each show to decide whether it can be reused.
    /// </summary>
    private readonly Dictionary<Guid, (TranscriptPane Pane, Task<IAsyncDisposable> Held, int HistoryStart)> panes = new();

    internal TranscriptPane Show(Panel host, Guid sessionId, int historyStart, Func<(TranscriptPane Pane, Task<IAsyncDisposable> Held)> make)
    {
        // A kept pane over a different history start is stale, so it is released and rebuilt
        // rather than reused.
        if (panes.TryGetValue(sessionId, out var kept) && kept.HistoryStart != historyStart)
        {
            Release(host, sessionId);
            // Cleared so the rebuild below runs even though an entry was found.
            kept = default;
        }
        if (kept.Pane is null)
        {
            var (pane, held) = make();
            kept = panes[sessionId] = (pane, held, historyStart);
            host.Children.Add(pane.View);
        }

        // Exactly one pane is shown at a time: the one just returned; every other kept pane is
        // hidden.
        foreach (var state in panes.Values)
            state.Pane.Shown = ReferenceEquals(state.Pane, kept.Pane);
        return kept.Pane;
    }

    /// <summary>
    /// Release any pane whose session's view is no longer open.
    /// </summary>
    internal void Keep(Panel host, IReadOnlySet<Guid> open)
    {
        // Copied to an array first, since releasing removes entries from the dictionary being
        // enumerated.
        foreach (var sessionId in panes.Keys.Where(id => !open.Contains(id)).ToArray())
            Release(host, sessionId);
    }

    private void Release(Panel host, Guid sessionId)
    {
        var (pane, held, _) = panes[sessionId];
        panes.Remove(sessionId);
        host.Children.Remove(pane.View);
        pane.Release();
        // Not awaited: the index is handed back in the background and any failure is logged there.
        ReleaseIndexAsync(held);
    }

    /// <summary>
    /// Disposing what a pane held hands its file index back; a failure other than cancellation is logged.
    /// </summary>
    private static async Task ReleaseIndexAsync(Task<IAsyncDisposable> held)
    {
        try { await (await held).DisposeAsync(); }
        catch (Exception error) when (error is not OperationCanceledException) { Serilog.Log.Warning("A transcript's file index could not be released ({ErrorDetails})", LiveDiagnostics.ExceptionText(error)); }
    }
}
