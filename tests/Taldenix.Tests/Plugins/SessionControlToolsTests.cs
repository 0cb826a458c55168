using Taldenix.Agent.Sdk;
using Taldenix.Tests.Sessions;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Plugins;

public sealed class SessionControlToolsTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The session-control package started by the program's startup pass with core.sessions: a session's model (the
    /// stand-in, asked to call a tool) calls session_list, whose result lists this session and the project's other one, then
    /// message_to that other one; each tool's result is stored in the session's transcript.
    /// </summary>
    [Fact]
    public Task A_sessions_model_lists_the_projects_sessions_and_messages_one() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync("taldenix.session-control");
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        var owner = new ConversationOwner(session.Id);
        var peer = await sessions.CreateSessionAsync(bootstrap.Project.Id).WaitAsync(Wait);

        await sessions.EnqueuePromptAsync(session.Id, new PromptInput("call session_list {}", [])).WaitAsync(Wait);
        var listed = await bootstrap.TranscriptEntryAsync(owner, entry => entry.Role == "tool");
        Assert.Contains(session.Id.ToString(), listed.Text);
        Assert.Contains(peer.Id.ToString(), listed.Text);
        // Stored with its call, so a reopened session draws the result on the call's card.
        var stored = await sessions.ReadAllMessagesAsync(session.Id).WaitAsync(Wait);
        Assert.Equal(stored.Single(message => message.Call is not null).Call!.CallId, stored.Single(message => message.Role == "tool").Tool?.InvocationId);

        await sessions.EnqueuePromptAsync(session.Id, new PromptInput(
            $$"""call message_to {"recipientId":"{{peer.Id}}","kind":"notification","text":"the parser is done"}""", [])).WaitAsync(Wait);
        var sent = await bootstrap.TranscriptEntryAsync(owner, entry => entry.Role == "tool" && entry.Sequence > listed.Sequence);
        Assert.DoesNotContain("error", sent.Text, StringComparison.OrdinalIgnoreCase);
    });
}
