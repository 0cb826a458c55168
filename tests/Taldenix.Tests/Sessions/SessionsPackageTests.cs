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
    /// created on the project's model (the stand-in API's) and takes a person's prompt.
    /// </summary>
    [Fact]
    public Task A_session_takes_a_prompt_through_the_bundled_sessions_package() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        Assert.Equal(bootstrap.Model.Route, session.Model?.Route);

        var promptId = await sessions.SendPromptAsync(session.Id, new PromptInput("hello from the test", [])).WaitAsync(TimeSpan.FromSeconds(60));
        Assert.NotEqual(Guid.Empty, promptId);
    });
}
