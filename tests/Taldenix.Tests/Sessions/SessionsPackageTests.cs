using Microsoft.Extensions.DependencyInjection;
using SecureStore;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Tests.Inference;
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

    /// <summary>
    /// A session's model is changed, while it is idle, to one on an Antigravity connection (its CLI stand-in), whose
    /// session keeps its own context and refuses to hand it over: the change applies without comparing a captured
    /// context, and the next prompt is answered by that model with the person's text.
    /// </summary>
    [Fact]
    public Task A_session_moved_to_a_model_whose_provider_keeps_its_own_context_is_answered_there() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        using (var connections = new ConnectionStore(bootstrap.Provider.GetRequiredService<ICredentialStore>(), ["gemini-subscription"]))
            await connections.SetAsync(new StoredConnection
            {
                Id = "agy", DisplayName = "Antigravity", ProviderId = "gemini-subscription", Transport = LlmTransport.GoogleAntigravityCli,
                Endpoint = CliProviderTests.StandIn("AntigravityCli", "agy"), ModelId = "auto", Version = "1",
            });
        var current = await sessions.GetSessionAsync(session.Id);
        await sessions.UpdateSessionAsync(new SessionUpdate(session.Id, current.Revision)
            { Model = new ModelSelection(new ModelRoute("agy", "gemini-subscription", "gemini-3.1-pro-high")) }).WaitAsync(TimeSpan.FromSeconds(60));

        await sessions.SendPromptAsync(session.Id, new PromptInput("hello agy", []), []).WaitAsync(TimeSpan.FromSeconds(60));
        var answer = await bootstrap.TranscriptEntryAsync(new ConversationOwner(session.Id), entry => entry.Role != "user");
        Assert.Equal("echo: hello agy", answer.Text);
        Assert.Equal("gemini-3.1-pro-high", (await sessions.GetSessionAsync(session.Id)).Model.Route.ModelId);
    });
}
