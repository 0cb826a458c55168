using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Sessions;

public sealed class SessionsPackageTests
{
    /// <summary>
    /// The desktop program's core bootstrap starts the bundled sessions package (plugins/sessions-1.0.0.0) over the bundled
    /// inference and SQLite session-store packages; through the program's ICoreSessions a project is added, a session is
    /// created on the project's model (the stand-in API's), takes a person's prompt as the conversation surface sends it,
    /// and the model's streamed answer (the stand-in echoes it) is stored in the session's transcript.
    /// </summary>
    [Fact]
    public Task A_prompt_sent_to_a_session_gets_the_models_answer_stored_in_its_transcript() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        Assert.Equal(bootstrap.Model.Route, session.Model?.Route);

        var promptId = await sessions.SendPromptAsync(session.Id, new PromptInput("hello from the test", []), [])
            .WaitAsync(TimeSpan.FromSeconds(60));
        Assert.NotEqual(Guid.Empty, promptId);
        var answer = await bootstrap.TranscriptEntryAsync(new ConversationOwner(session.Id), entry => entry.Role != "user");
        Assert.Equal("hello from the test", answer.Text);
    });
}
