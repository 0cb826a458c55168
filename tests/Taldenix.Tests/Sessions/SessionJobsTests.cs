using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Sessions;

/// <summary>
/// The session jobs of the conversation and the sidebar, each through the program's ICoreSessions over the bundled
/// sessions package (SessionsBootstrap).
/// </summary>
public sealed class SessionJobsTests
{
    /// <summary>
    /// The cap put on each ICoreSessions call through WaitAsync.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Renamed twice as the sidebar's row renames (its published row's revision), each title reaches the published navigation
    /// at once, with the revision the next rename needs.
    /// </summary>
    [Fact]
    public Task A_session_is_renamed_twice_from_its_published_row() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        var view = bootstrap.Provider.GetRequiredService<ISessionsView>();
        foreach (var title in new[] { "Parser work", "Lexer work" })
        {
            // The row is read again on each pass, so each update carries the revision that the
            // previous rename published.
            var row = view.Navigation.Row(session.Id)!;
            await sessions.UpdateSessionAsync(new SessionUpdate(session.Id, row.Snapshot!.Revision) { Title = title }).WaitAsync(Wait);
            // Polls for up to 50 × 100 ms, that is 5 s, until the navigation shows the new title.
            for (var wait = 0; wait < 50 && view.Navigation.Row(session.Id)?.Title != title; wait++)
                await Task.Delay(100);
            Assert.Equal(title, view.Navigation.Row(session.Id)?.Title);
        }
    });

    /// <summary>A session the user selects reaches the selection subscribers (the panels that follow it), with its project.</summary>
    [Fact]
    public Task A_selected_session_reaches_the_selection_subscribers() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        // Another session is selected first, so that selecting the bootstrap session afterwards is
        // a change the subscribers see.
        var other = await sessions.CreateSessionAsync(bootstrap.Project.Id).WaitAsync(Wait);
        // RunContinuationsAsynchronously keeps the awaiting test from being resumed inline inside
        // the subscriber's callback.
        var reached = new TaskCompletionSource<SessionSelection>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var subscription = await bootstrap.Provider.GetRequiredService<Taldenix.Agent.Host.Core.Session.ISessionEvents>()
            .SubscribeSelectionAsync((selection, _) =>
            {
                // Only the selection of the bootstrap session completes the wait; the selection of
                // the other session is ignored.
                if (selection.Session?.Id == session.Id) reached.TrySetResult(selection);
                return ValueTask.CompletedTask;
            });
        await sessions.SelectSessionAsync(other.Id).WaitAsync(Wait);
        await sessions.SelectSessionAsync(session.Id).WaitAsync(Wait);
        Assert.Equal(bootstrap.Project.Id, (await reached.Task.WaitAsync(Wait)).Project.Id);
    });

    /// <summary>
    /// A new session the sidebar selects at once opens while its Git workspace is still being made; it starts once the
    /// workspace is ready and answers.
    /// </summary>
    [Fact]
    public Task A_session_selected_while_its_workspace_is_made_answers_once_it_is_ready() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync(git: true);
        var sessions = bootstrap.Sessions;
        // The prompt is queued right after the session is created and selected, without waiting
        // for its Git workspace. The minute that TranscriptEntryAsync waits has to cover the
        // workspace's preparation as well.
        var session = await sessions.CreateSessionAsync(bootstrap.Project.Id).WaitAsync(Wait);
        await sessions.SelectSessionAsync(session.Id).WaitAsync(Wait);
        await sessions.EnqueuePromptAsync(session.Id, new PromptInput("first question", [])).WaitAsync(Wait);
        await bootstrap.TranscriptEntryAsync(new ConversationOwner(session.Id), entry => entry.Role != "user" && entry.Text == "first question");
    });

    /// <summary>A session on a Git repository works in its own workspace, the repository's worktree made in the host's sandbox.</summary>
    [Fact]
    public Task A_session_on_a_git_repository_runs_its_tools_in_its_own_workspace() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync(true, "taldenix.agentic.file-operations");
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        // The prompt asks for the ls tool on "."; the tool entry's listing, made in the session's
        // workspace, must contain the name of the project folder.
        await sessions.EnqueuePromptAsync(session.Id, new PromptInput("""call ls {"path":"."}""", [])).WaitAsync(Wait);
        var listed = await bootstrap.TranscriptEntryAsync(new ConversationOwner(session.Id), entry => entry.Role == "tool");
        Assert.Contains(Path.GetFileName(bootstrap.Project.WorkingDirectory), listed.Text);
    });

    [Fact]
    public Task An_archived_session_is_listed_only_with_the_archive_until_restored() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session, project) = (bootstrap.Sessions, bootstrap.Session, bootstrap.Project);
        await sessions.ArchiveSessionAsync(session.Id).WaitAsync(Wait);
        Assert.DoesNotContain(await sessions.ListSessionsAsync(project.Id).WaitAsync(Wait), listed => listed.Id == session.Id);
        // The archived session appears only when archived sessions are requested, and then it is
        // marked Archived.
        Assert.True((await sessions.ListSessionsAsync(project.Id, showArchived: true).WaitAsync(Wait)).Single(listed => listed.Id == session.Id).Archived);
        await sessions.RestoreSessionAsync(session.Id).WaitAsync(Wait);
        Assert.Contains(await sessions.ListSessionsAsync(project.Id).WaitAsync(Wait), listed => listed.Id == session.Id);
    });

    [Fact]
    public Task A_deleted_session_is_gone() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session, project) = (bootstrap.Sessions, bootstrap.Session, bootstrap.Project);
        await sessions.DeleteSessionAsync(session.Id).WaitAsync(Wait);
        // After deletion the session is missing even from the list that includes archived
        // sessions.
        Assert.DoesNotContain(await sessions.ListSessionsAsync(project.Id, showArchived: true).WaitAsync(Wait), listed => listed.Id == session.Id);
    });

    [Fact]
    public Task A_running_turn_is_stopped() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        bootstrap.Server.Pace = TimeSpan.FromMilliseconds(500); // the answer would stream for 30 s
        await sessions.EnqueuePromptAsync(session.Id, new PromptInput(string.Join(' ', Enumerable.Range(1, 60).Select(n => "word" + n)), [])).WaitAsync(Wait);
        for (var wait = 0; wait < 600 && !bootstrap.Server.Requests.ToArray().Any(seen => seen.Request.EndsWith("/responses")); wait++)
            await Task.Delay(100);
        Assert.True((await sessions.GetSessionAsync(session.Id).WaitAsync(Wait)).IsBusy);
        // The turn must stop within 15 s, well under the 30 s the answer would stream, which shows
        // it was cut short and did not simply run to its end.
        var started = DateTime.UtcNow;
        await sessions.StopAsync(session.Id).WaitAsync(Wait);
        for (var wait = 0; wait < 300 && (await sessions.GetSessionAsync(session.Id).WaitAsync(Wait)).IsBusy; wait++)
            await Task.Delay(100);
        Assert.False((await sessions.GetSessionAsync(session.Id).WaitAsync(Wait)).IsBusy);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(15));
    });

    [Fact]
    public Task A_waiting_prompt_is_edited_and_runs_after_the_running_one() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        bootstrap.Server.Pace = TimeSpan.FromMilliseconds(500);
        // At a 500 ms pace, ten words keep this turn running while the second prompt waits in the
        // queue and is edited.
        await sessions.EnqueuePromptAsync(session.Id, new PromptInput("one two three four five six seven eight nine ten", [])).WaitAsync(Wait);
        for (var wait = 0; wait < 600 && !bootstrap.Server.Requests.ToArray().Any(seen => seen.Request.EndsWith("/responses")); wait++)
            await Task.Delay(100);
        var second = await sessions.EnqueuePromptAsync(session.Id, new PromptInput("second", [])).WaitAsync(Wait);
        // The edit holds the waiting prompt; its EditId is needed to save the new text.
        var held = await sessions.BeginQueuedEditAsync(session.Id, second).WaitAsync(Wait);
        Assert.Equal(QueuedEditStatus.Held, held.Status);
        Assert.Equal(QueuedEditSaveStatus.Saved, await sessions.SaveQueuedEditAsync(session.Id, second, held.EditId!.Value, "second, edited", []).WaitAsync(Wait));
        var owner = new ConversationOwner(session.Id);
        var edited = await bootstrap.TranscriptEntryAsync(owner, entry => entry.Role != "user" && entry.Text == "second, edited");
        var first = await bootstrap.TranscriptEntryAsync(owner, entry => entry.Role != "user" && entry.Text.StartsWith("one"));
        // The edited prompt still runs after the first one, as its later transcript sequence
        // shows.
        Assert.True(first.Sequence < edited.Sequence);
    });

    [Fact]
    public Task A_cleared_session_starts_over_and_answers_the_next_prompt() => UiSession.Run(async () =>
    {
        // The bundled plugins that keep state per conversation join every clear, which refuses while one is not running.
        await using var bootstrap = await SessionsBootstrap.StartAsync("taldenix.goals", "taldenix.questions", "taldenix.todo");
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        var owner = new ConversationOwner(session.Id);
        await sessions.EnqueuePromptAsync(session.Id, new PromptInput("remember the parser", [])).WaitAsync(Wait);
        await bootstrap.TranscriptEntryAsync(owner, entry => entry.Role != "user" && entry.Text.StartsWith("remember the parser"));
        // Cleared must be true; if it is not, Unfinished is shown as the failure message.
        var cleared = await sessions.ClearSessionAsync(session.Id).WaitAsync(Wait);
        Assert.True(cleared.Cleared, cleared.Unfinished);
        Assert.Empty((await sessions.ReadTranscriptAsync(owner, new TranscriptPage()).WaitAsync(Wait)).Entries);
        // The reopened runtime answers the next prompt.
        await sessions.EnqueuePromptAsync(session.Id, new PromptInput("start over", [])).WaitAsync(Wait);
        await bootstrap.TranscriptEntryAsync(owner, entry => entry.Role != "user" && entry.Text.StartsWith("start over"));
    });

    [Fact]
    public Task An_answered_session_is_forked_at_a_prompt() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        var owner = new ConversationOwner(session.Id);
        foreach (var prompt in new[] { "first question", "second question" })
        {
            await sessions.EnqueuePromptAsync(session.Id, new PromptInput(prompt, [])).WaitAsync(Wait);
            await bootstrap.TranscriptEntryAsync(owner, entry => entry.Role != "user" && entry.Text == prompt);
        }
        // Waits for up to 30 s until the session is idle, so the transcript is complete before it
        // is forked.
        for (var wait = 0; wait < 300 && (await sessions.GetSessionAsync(session.Id).WaitAsync(Wait)).IsBusy; wait++)
            await Task.Delay(100);
        var before = await TranscriptAsync(bootstrap, session.Id);
        var second = before.Single(entry => entry.Role == "user" && entry.Text == "second question");
        Assert.NotNull(second.ForkPoint);
        // Forking at the second prompt's ForkPoint makes a new session in the same project.
        var fork = await sessions.ForkAsync(session.Id, second.ForkPoint, "Fork").WaitAsync(Wait);
        Assert.Contains(await sessions.ListSessionsAsync(bootstrap.Project.Id).WaitAsync(Wait), listed => listed.Id == fork.Id);
        // The fork holds the entries before the second prompt, compared by role and text because
        // the fork's entries have ids of their own.
        Assert.Equal(before.TakeWhile(entry => entry.Id != second.Id).Select(entry => entry.Role + ": " + entry.Text),
            (await TranscriptAsync(bootstrap, fork.Id)).Select(entry => entry.Role + ": " + entry.Text));
        // The original session's transcript keeps the same entries, by id.
        Assert.Equal(before.Select(entry => entry.Id), (await TranscriptAsync(bootstrap, session.Id)).Select(entry => entry.Id));
    });

    [Fact]
    public Task A_sent_prompt_is_edited_into_a_fork_and_answered() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        await sessions.EnqueuePromptAsync(session.Id, new PromptInput("parse the header", [])).WaitAsync(Wait);
        await bootstrap.TranscriptEntryAsync(new ConversationOwner(session.Id), entry => entry.Role != "user" && entry.Text == "parse the header");
        var sent = (await TranscriptAsync(bootstrap, session.Id)).Single(entry => entry.Role == "user");
        var listed = (await sessions.ListSessionsAsync(bootstrap.Project.Id).WaitAsync(Wait)).Select(listed => listed.Id).ToArray();
        // ForkForEditAsync returns the text of the sent prompt for editing. The new fork is the
        // one session that was not listed before the call.
        Assert.Equal("parse the header", await sessions.ForkForEditAsync(session.Id, sent.Id).WaitAsync(Wait));
        var fork = (await sessions.ListSessionsAsync(bootstrap.Project.Id).WaitAsync(Wait)).Single(found => !listed.Contains(found.Id));
        await sessions.EnqueuePromptAsync(fork.Id, new PromptInput("parse the footer", [])).WaitAsync(Wait);
        await bootstrap.TranscriptEntryAsync(new ConversationOwner(fork.Id), entry => entry.Role != "user" && entry.Text == "parse the footer");
        // The fork starts before the edited prompt, so the original text is not in its transcript.
        Assert.DoesNotContain(await TranscriptAsync(bootstrap, fork.Id), entry => entry.Text == "parse the header");
    });

    /// <summary>
    /// The processes a session's conversation started, in its scope (as its shell tool does) or in none, are listed among
    /// that session's background resources.
    /// </summary>
    [Fact]
    public Task The_processes_a_session_started_are_listed_as_its_background_resources() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        var processes = bootstrap.Provider.GetRequiredService<ICommandSandboxProvider>();
        // Two sleeps are started for the conversation, one scoped to the session and one with no
        // scope; both carry the conversation as their owner.
        foreach (var scope in new[] { new HostScopeTarget(HostScopeKind.Session, session.Id), null })
            await processes.StartAsync(new SandboxProcessRequest("sleep", ["30"], bootstrap.Project.WorkingDirectory,
                new ExecutionPolicy(PermissionMode.ReadWrite, default, false, []), Scope: scope),
                new ResourceOwner("taldenix.tests", null, new ConversationOwner(session.Id), null), TimeSpan.FromSeconds(1)).WaitAsync(Wait);
        IReadOnlyList<BackgroundResourceSnapshot> listed = [];
        // Polls for up to 10 s until both processes appear among the process resources.
        for (var wait = 0; wait < 100 && listed.Count < 2; wait++, await Task.Delay(100))
            listed = [.. (await sessions.ListBackgroundResourcesAsync().WaitAsync(Wait)).Resources.Where(resource => resource.Key is CoreProcessKey)];
        // Both processes are attributed to the session, including the unscoped one.
        Assert.Equal([session.Id, session.Id], listed.Select(resource => resource.SessionId));
        // Listing by the session's id also returns both processes.
        Assert.Equal(2, (await sessions.ListBackgroundResourcesAsync(session.Id).WaitAsync(Wait)).Resources.Count(resource => resource.Key is CoreProcessKey));
    });

    /// <summary>
    /// Reads the first transcript page of the session's conversation, capped by Wait.
    /// </summary>
    private static async Task<IReadOnlyList<TranscriptEntry>> TranscriptAsync(SessionsBootstrap bootstrap, Guid sessionId) =>
        (await bootstrap.Sessions.ReadTranscriptAsync(new ConversationOwner(sessionId), new TranscriptPage()).WaitAsync(Wait)).Entries;
}
