using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>A session command that did not take: the session it was for, whether it was opening that
/// session, and what to tell the user.</summary>
public sealed record SessionCommandFailure(Guid SessionId, bool Opening, string Message);

/// <summary>
/// The shell's session actions behind buttons and menus (open a session, start one in a project,
/// export or compact the selected one). Each runs through <see cref="ISessionCommands"/>, and a
/// refusal or error is kept as <see cref="Failure"/> for the views to show instead of being thrown at
/// a click handler; views re-read on <see cref="SubscribeChangesAsync"/>.
/// </summary>
public sealed class SessionCommands : IChangeNotifier
{
    private readonly ISessionCommands sessions;
    private readonly ISessionsView view;
    private readonly IFilePicker picker;
    private readonly ChangeSignal changes = new(nameof(SessionCommands));
    private SessionCommandFailure? failure;
    private int running;

    public SessionCommands(ISessionCommands sessions, ISessionsView view, IFilePicker picker)
    {
        this.sessions = sessions;
        this.view = view;
        this.picker = picker;
    }

    /// <summary>The last command that failed, until a later command for any session succeeds.</summary>
    public SessionCommandFailure? Failure => Volatile.Read(ref failure);

    /// <summary>Whether the selected session has a transcript to save and no command is running.</summary>
    public bool CanExport => Volatile.Read(ref running) == 0 && SelectedRow() is { Snapshot: not null };

    /// <summary>Whether the selected session is open and idle, so its history can be summarised.</summary>
    public bool CanCompact => Volatile.Read(ref running) == 0
        && SelectedRow() is { Snapshot: { Status: SessionStatus.Ready } };

    /// <summary>The message of a failed command for this session, other than a failed open.</summary>
    public string? ErrorFor(Guid? sessionId) =>
        sessionId is { } id && Failure is { Opening: false } failed && failed.SessionId == id ? failed.Message : null;

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) =>
        changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>Opens a session; a refusal becomes an opening failure for that session.</summary>
    public Task SelectAsync(Guid sessionId) => RunAsync(sessionId, opening: true, async () =>
    {
        var outcome = await sessions.SelectSessionAsync(sessionId).ConfigureAwait(false);
        return outcome.Status == SessionSelectionStatus.Selected
            ? null
            : outcome.Message ?? $"The session could not be opened ({outcome.Status}).";
    });

    /// <summary>Starts a blank session in the project and opens it.</summary>
    public Task NewInProjectAsync(Guid projectId) => RunAsync(projectId, opening: false, async () =>
    {
        var created = await sessions.CreateSessionAsync(projectId).ConfigureAwait(false);
        var outcome = await sessions.SelectSessionAsync(created.Id).ConfigureAwait(false);
        return outcome.Status == SessionSelectionStatus.Selected
            ? null
            : outcome.Message ?? $"The new session could not be opened ({outcome.Status}).";
    });

    /// <summary>Saves the selected session's transcript as markdown where the user chooses.</summary>
    public Task ExportAsync()
    {
        if (SelectedRow() is not { } row) return Task.CompletedTask;
        return RunAsync(row.Id, opening: false, async () =>
        {
            var title = string.IsNullOrWhiteSpace(row.Title) ? "Session" : row.Title;
            var path = await picker.PickSaveAsync("Export conversation", FileName(title) + ".md").ConfigureAwait(false);
            if (path is null) return null;
            var messages = await sessions.ReadAllMessagesAsync(row.Id).ConfigureAwait(false);
            await File.WriteAllTextAsync(path, TranscriptExport.ToMarkdown(title, messages)).ConfigureAwait(false);
            return null;
        });
    }

    /// <summary>Summarises the selected session's history to free context.</summary>
    public Task CompactAsync()
    {
        if (SelectedRow() is not { } row) return Task.CompletedTask;
        return RunAsync(row.Id, opening: false, async () =>
        {
            var result = await sessions.CompactAsync(row.Id).ConfigureAwait(false);
            return result.Status is SessionCompactionStatus.Applied or SessionCompactionStatus.Deferred
                ? null
                : result.Diagnostic ?? $"The conversation could not be compacted ({result.Status}).";
        });
    }

    private SessionRowView? SelectedRow() =>
        view.Navigation.SelectedSessionId is { } id ? view.Navigation.Row(id) : null;

    private async Task RunAsync(Guid target, bool opening, Func<Task<string?>> command)
    {
        Interlocked.Increment(ref running);
        changes.Send();
        string? message;
        try
        {
            message = await command().ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            message = error.Message;
        }
        finally
        {
            Interlocked.Decrement(ref running);
        }
        Volatile.Write(ref failure, message is null ? null : new SessionCommandFailure(target, opening, message));
        changes.Send();
    }

    private static string FileName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(title.Select(character => invalid.Contains(character) ? '-' : character).ToArray()).Trim();
    }
}
