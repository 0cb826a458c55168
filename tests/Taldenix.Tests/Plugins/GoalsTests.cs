using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Goals;
using Taldenix.Tests.Remote;
using Avalonia.VisualTree;
using Taldenix.Agent.Common.UI.Composition;
using Xunit;

namespace Taldenix.Tests.Plugins;

/// <summary>The Goals plugin: its goal tool and turn context as the runtime hands them a context, and the continuation's pacing rules.</summary>
public sealed class GoalsTests
{
    private sealed class Clock : TimeProvider
    {
        internal DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private static readonly IPluginRegistration Registration = RemoteFake.Of<IPluginRegistration>();

    /// <summary>
    /// The plugin's goal tool sets a goal, records its completion conditions, refuses a completion without one evidence line per
    /// condition and then marks the goal met; while it is worked, the goal stands in each turn's context.
    /// </summary>
    [Fact]
    public async Task TheGoalToolKeepsAGoalThatEachTurnCarriesUntilItIsMet()
    {
        string data = Directory.CreateTempSubdirectory("goals-").FullName;
        Dictionary<string, object> registered = [];
        var plugin = new GoalsPlugin();
        plugin.Bind(RemoteJobsTests.PluginContextOf(
            RemoteFake.Of<IPluginServices>(("get_Logging", _ => NullLoggerFactory.Instance)),
            RemoteFake.Of<IPluginToolRegistry>(("RegisterAsync", args => { registered[(string)args[0]!] = args[1]!; return ValueTask.FromResult(Registration); })),
            RemoteFake.Of<IAgentContextRegistry>(("RegisterAsync", args => { registered["context"] = args[1]!; return ValueTask.FromResult(Registration); })),
            RemoteFake.Of<IDataStore>(("GetProjectDirectoryAsync", _ => Task.FromResult(data)))));
        await plugin.OnLoad(CancellationToken.None);
        var goal = (IAgentToolHandler)registered["goal"];
        var owner = new ConversationOwner(Guid.NewGuid());
        var run = new AgentToolExecutionContext(owner, Guid.NewGuid(), "call", Guid.NewGuid(), null, null!, null!, null!, null!) { OperationPolicy = null! };
        async Task<AgentToolResult> Call(string json) => await goal.ExecuteAsync(JsonElement.Parse(json), run, CancellationToken.None);
        static string Text(AgentToolResult result) => Assert.IsType<ToolTextContent>(Assert.Single(result.Content)).Text;

        Assert.Contains("Goal: Pursuing goal", Text(await Call("""{"action":"set","objective":"Ship the parser","tick":"now"}""")));
        await Call("""{"action":"update","completionConditions":["The parser tests pass"],"changeNote":"Proposed completion conditions"}""");
        var turn = new AgentTurnContext(run.ProjectId, "go on", "", "", null!, null!, owner) { UserRequests = [] };
        string? suffix = (await ((IAgentTurnContextHandler)registered["context"]).ApplyAsync(turn, CancellationToken.None))?.PromptSuffix;
        Assert.Contains("Objective: Ship the parser", suffix);
        Assert.Contains("1. The parser tests pass", suffix);

        AgentToolResult refused = await Call("""{"action":"complete","evidence":[]}""");
        Assert.True(refused.Failed);
        Assert.False((await Call("""{"action":"complete","evidence":["dotnet test: 12 passed"]}""")).Failed);
        Assert.StartsWith("Goal: Goal met", Text(await Call("""{"action":"show"}""")));
        Assert.Null(await ((IAgentTurnContextHandler)registered["context"]).ApplyAsync(turn, CancellationToken.None));
        await plugin.Stop(CancellationToken.None);
    }

    private static async Task<(GoalCoordinator Coordinator, ConversationOwner Owner, Guid Project)> WorkingGoalAsync(Clock clock, int? tick, GoalOwnerKind kind)
    {
        string data = Directory.CreateTempSubdirectory("goals-").FullName;
        var coordinator = new GoalCoordinator(RemoteFake.Of<ISessionManager>(), RemoteFake.Of<IBackgroundWorkers>(),
            RemoteFake.Of<IDataStore>(("GetProjectDirectoryAsync", _ => Task.FromResult(data))),
            RemoteFake.Of<IConversationContinuations>(("RequestAsync", _ => Task.FromResult(ContinuationRequestOutcome.Accepted))),
            new GoalDrafts(), "taldenix.goals", NullLogger.Instance, clock);
        var owner = new ConversationOwner(Guid.NewGuid());
        var project = Guid.NewGuid();
        await coordinator.SetAsync(project, owner, kind, null, "Ship the parser", ["The parser tests pass"], GoalSetter.Person, tick, false, CancellationToken.None);
        return (coordinator, owner, project);
    }

    private static SettledRun GoalTurn(Clock clock, int toolCalls, int failed, InputRunOutcome outcome = InputRunOutcome.Failed) =>
        new(Guid.NewGuid(), outcome, [new RunInput(Guid.NewGuid(), RunInputSource.Peer, "taldenix.goals")], clock.Now.AddMinutes(-1), clock.Now,
            new RunActivity(toolCalls, failed));

    /// <summary>
    /// Automatic pacing continues a settled conversation at once while nothing is awaited, waits while work runs, and stalls the goal
    /// after three goal turns in a row that made no progress (or had every command fail), after which no goal turn is sent.
    /// </summary>
    [Fact]
    public async Task AutomaticPacingContinuesWaitsOnWorkAndStallsAfterThreeTurnsWithoutProgress()
    {
        var clock = new Clock();
        var (coordinator, owner, project) = await WorkingGoalAsync(clock, null, GoalOwnerKind.Session);
        ConversationIdle Idle(SettledRun run, params AwaitedWork[] awaiting) => new(owner, project, ConversationKind.Session, [run], awaiting);
        var person = new SettledRun(Guid.NewGuid(), InputRunOutcome.Completed, [new RunInput(Guid.NewGuid(), RunInputSource.Person, null)],
            clock.Now, clock.Now, new RunActivity(2, 0));

        Assert.StartsWith("Goal turn.", (await coordinator.DecideAsync(Idle(person), CancellationToken.None)).Input.Text);
        var build = new AwaitedWork(Guid.NewGuid(), ConversationKind.Worker, "build", clock.Now, null);
        Assert.Same(ContinuationReply.None, await coordinator.DecideAsync(Idle(person, build), CancellationToken.None));

        // Two wasted turns, one that made progress, then three in a row with every command failing.
        foreach (var (calls, failed) in new[] { (0, 0), (0, 0), (3, 1), (2, 2), (1, 1) })
            Assert.NotNull((await coordinator.DecideAsync(Idle(GoalTurn(clock, calls, failed)), CancellationToken.None)).Input);
        Assert.Same(ContinuationReply.None, await coordinator.DecideAsync(Idle(GoalTurn(clock, 4, 4)), CancellationToken.None));
        GoalRecord stalled = (await coordinator.GetAsync(project, owner.Id, CancellationToken.None))!;
        Assert.Equal((GoalState.Stalled, "Three goal turns in a row had every command fail.", 6), (stalled.State, stalled.Reason, stalled.GoalTurns));
        await coordinator.StopAsync();
    }

    /// <summary>
    /// With an explicit tick, a settled run continues only a conversation no window watches (a worker) until a quiet tick arms it;
    /// a session waits for its tick.
    /// </summary>
    [Fact]
    public async Task AnExplicitTickContinuesOnlyAWorkerBeforeATickArmsIt()
    {
        var clock = new Clock();
        var (session, sessionOwner, sessionProject) = await WorkingGoalAsync(clock, 10, GoalOwnerKind.Session);
        var (worker, workerOwner, workerProject) = await WorkingGoalAsync(clock, 10, GoalOwnerKind.Worker);
        var run = new SettledRun(Guid.NewGuid(), InputRunOutcome.Completed, [], clock.Now, clock.Now, new RunActivity(1, 0));

        Assert.Same(ContinuationReply.None, await session.DecideAsync(new(sessionOwner, sessionProject, ConversationKind.Session, [run], []), CancellationToken.None));
        Assert.StartsWith("Goal turn.", (await worker.DecideAsync(new(workerOwner, workerProject, ConversationKind.Worker, [run], []), CancellationToken.None)).Input.Text);
        await session.StopAsync();
        await worker.StopAsync();
    }

    /// <summary>A completed goal turn breaks the no-progress streak, so wasted turns on either side of it do not stall the goal.</summary>
    [Fact]
    public async Task ACompletedGoalTurnBreaksTheStallStreak()
    {
        var clock = new Clock();
        var (coordinator, owner, project) = await WorkingGoalAsync(clock, null, GoalOwnerKind.Session);
        foreach (var outcome in new[] { InputRunOutcome.Failed, InputRunOutcome.Failed, InputRunOutcome.Completed, InputRunOutcome.Failed })
            await coordinator.DecideAsync(new(owner, project, ConversationKind.Session, [GoalTurn(clock, 0, 0, outcome)], []), CancellationToken.None);
        Assert.Equal(GoalState.Working, (await coordinator.GetAsync(project, owner.Id, CancellationToken.None))!.State);
        await coordinator.StopAsync();
    }

    /// <summary>An explicit tick falls due one interval after its anchor, so the timer has a tick to fire.</summary>
    [Fact]
    public async Task AnAnchoredTickFallsDueOneIntervalLater()
    {
        var clock = new Clock();
        var pacing = new GoalPacing(clock, () => Task.CompletedTask, "taldenix.goals");
        var owner = Guid.NewGuid();
        long generation = pacing.Anchor(owner, 10);
        clock.Now = clock.Now.AddMinutes(10);
        Assert.Equal(new DueOwner(owner, generation, clock.Now, true, false), Assert.Single(pacing.TakeDue()));
        await pacing.DisposeAsync();
    }
    /// <summary>
    /// The goal bar the plugin registers follows the selected conversation's goal: shown with its state and objective once a goal
    /// is set, it changes when the goal is paused, and its edit button opens the goal editor panel for that conversation.
    /// </summary>
    [Fact]
    public Task TheGoalBarShowsTheSelectedConversationsGoalAndOpensTheEditor() => Shell.UiSession.Run(async () =>
    {
        string data = Directory.CreateTempSubdirectory("goals-").FullName;
        var project = new ProjectSnapshot(Guid.NewGuid(), "Garden", "/garden", [], "", null!, PermissionMode.Workspace, false, 1);
        var session = new SessionSnapshot(Guid.NewGuid(), project.Id, "Weeding", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, false,
            null!, [], null!, false, false, null!, null!, null!, null!);
        List<PanelInvocation> opened = [];
        var context = RemoteJobsTests.PluginContextOf(
            RemoteFake.Of<IPluginServices>(("get_Logging", _ => NullLoggerFactory.Instance)),
            RemoteFake.Of<ISessionManager>(("GetSelectionAsync", _ => Task.FromResult(new SessionSelection(project, session)))),
            RemoteFake.Of<IRightPanels>(("OpenAsync", args => { opened.Add((PanelInvocation)args[0]!); return Task.FromResult(new PanelOpenResult(PanelOpenStatus.Opened, Guid.NewGuid())); })),
            RemoteFake.Of<IDataStore>(("GetProjectDirectoryAsync", _ => Task.FromResult(data))));
        var plugin = new GoalsPlugin();
        plugin.Bind(context);
        await plugin.OnLoad(CancellationToken.None);
        var bar = new GoalBar { PluginContext = context, SurfaceContext = new SurfaceContext(Guid.NewGuid(), new(project.Id, session.Id), null!, null, CancellationToken.None) };
        var window = new Avalonia.Controls.Window { Content = bar };
        window.Show();
        async Task Until(Func<bool> shown)
        {
            for (var wait = 0; wait < 200 && !shown(); wait++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
            Assert.True(shown());
        }
        await Until(() => !bar.IsVisible);

        var coordinator = GoalsPlugin.For(context);
        var owner = new ConversationOwner(session.Id);
        await coordinator.SetAsync(project.Id, owner, GoalOwnerKind.Session, null, "Ship the parser", ["The parser tests pass"], GoalSetter.Person, null, false, CancellationToken.None);
        await Until(() => bar.IsVisible && bar.Shown == ("Pursuing goal", "Ship the parser"));
        await coordinator.PauseAsync(project.Id, owner, CancellationToken.None);
        await Until(() => bar.Shown.State == "Paused");

        var edit = bar.GetVisualDescendants().OfType<Avalonia.Controls.Button>().Single();
        edit.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        await Until(() => opened.Count == 1);
        Assert.Equal((GoalsPlugin.PanelId, session.Id), (opened[0].Target.LocalId, opened[0].Scope.SessionId));
        window.Close();
        await plugin.Stop(CancellationToken.None);
    });
}
