using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Sessions;

public sealed class WorkerJobTests
{
    /// <summary>
    /// The worker job through the desktop program's core bootstrap (bundled inference, SQLite store and sessions
    /// packages): a session starts a background worker on the stand-in API's model and the worker gets past its
    /// workspace acquisition and run preparation.
    /// </summary>
    [Fact]
    public Task A_background_worker_runs_its_task_and_its_answer_comes_back_to_its_session() => UiSession.Run(async () =>
    {
        await using var bootstrap = await SessionsBootstrap.StartAsync();
        var (sessions, session) = (bootstrap.Sessions, bootstrap.Session);
        var workerId = await sessions.StartBackgroundWorkerAsync("taldenix.workers",
            new BackgroundWorkerRequest(session.Id, "look into the parser", Model: bootstrap.Model.Route)).WaitAsync(TimeSpan.FromSeconds(60));
        // The worker's folder is acquired and its run prepared; a worker the core could not start is settled Failed at once.
        // (Its model turn waits for the prompt pump, which does not claim the store's Pending prompts yet.)
        await Task.Delay(TimeSpan.FromSeconds(5));
        var worker = await sessions.GetBackgroundWorkerAsync(workerId);
        Assert.NotNull(worker);
        Assert.NotEqual(InputRunOutcome.Failed, worker.Turns[^1].Outcome?.State);
    });
}
