using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Sessions;

public sealed class WorkerJobTests
{
    /// <summary>
    /// The worker job through the desktop program's core bootstrap (bundled inference, SQLite store, sessions and tools
    /// packages): a session starts a background worker on the stand-in API's model, the worker's model turn is answered
    /// (the stand-in echoes its task) and the worker's result is read back through core.sessions.
    /// </summary>
    [Fact]
    public Task A_background_worker_runs_its_model_turn_and_its_result_is_read_back() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        var workerId = await sessions.StartBackgroundWorkerAsync("taldenix.workers",
            new BackgroundWorkerRequest(session.Id, "look into the parser", Model: bootstrap.Model.Route)).WaitAsync(TimeSpan.FromSeconds(60));
        BackgroundWorkerSnapshot? worker = null;
        for (var wait = 0; wait < 600 && worker?.Turns[^1].Outcome is null; wait++, await Task.Delay(100))
            worker = await sessions.GetBackgroundWorkerAsync(workerId).WaitAsync(TimeSpan.FromSeconds(30));
        // The stored outcome of the worker's turn: Completed, with the model's answer as its response.
        var outcome = worker?.Turns[^1].Outcome;
        Assert.True(outcome?.State == InputRunOutcome.Completed, $"{outcome?.State}: {outcome?.Response} {outcome?.Diagnostic} {worker?.Diagnostic}");
        Assert.Contains("look into the parser", outcome!.Response);
    });

    /// <summary>A project's conversation awaits the workers of its own project only, not those of another project.</summary>
    [Fact]
    public Task A_project_conversation_awaits_only_its_own_projects_workers() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        var other = await sessions.AddProjectAsync(new ProjectCreate("Other", Directory.CreateTempSubdirectory("sessions-project-").FullName, [],
            DefaultModel: bootstrap.Model)).WaitAsync(TimeSpan.FromSeconds(60));
        var workerId = await sessions.StartBackgroundWorkerAsync("taldenix.workers",
            new BackgroundWorkerRequest(session.Id, "look into the parser", Model: bootstrap.Model.Route)).WaitAsync(TimeSpan.FromSeconds(60));
        var awaited = await bootstrap.Provider.GetRequiredService<CoreServiceRouter>().Get<ICoreSessions>(SessionsRole.Id).InvokeAsync(async (service, token) =>
        {
            var manager = (SessionManager)service;
            Guid Conversation(Guid projectId) => manager.Projects.Single(project => project.Id == projectId).SessionId;
            return (Own: (await manager.ReadActivityAsync(new ConversationOwner(Conversation(bootstrap.Project.Id)), token))!.Awaiting,
                Other: (await manager.ReadActivityAsync(new ConversationOwner(Conversation(other.Id)), token))!.Awaiting);
        }).AsTask().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Contains(awaited.Own, work => work.Id == workerId);
        Assert.Empty(awaited.Other);
    });
}
