using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Inference;
using Taldenix.Agent.Plugins.Memory.Sessions;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Tests.LocalServices;
using Xunit;
using Store = Taldenix.Tests.Search.TranscriptStoreTests.Store;

namespace Taldenix.Tests.SessionStore;

/// <summary>
/// The session jobs through the Memory session store (029) as it calls the search service: its
/// requests go to the service's transcript store on a fresh PostgreSQL store, in process.
/// </summary>
public sealed class MemorySessionStoreJobsTests
{
    private static readonly ModelSelection Model = new(new ModelRoute("local", "stand-in", "model"));
    private static readonly ExecutionContextConfiguration Host = new(Model, LlmAgentOwnership.Host);
    private static readonly string Home = Path.GetTempPath();

    private static InferencePayload Payload(string text) => new(new InferencePayloadFormat("test.text", 1), System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>The store as its plugin scopes it to the signed-in account and opens it, over the transcript store.</summary>
    private static async Task<ISessionStore> OpenAsync(Store store, SessionInvoker? invoke = null)
    {
        var account = new BrokerAccountView(new Uri("https://broker.test/"), BrokerAccountStatus.Approved, "account-1");
        var sessions = new MemorySessionStore(invoke ?? store.InvokeAsync, store.Application, SessionAccountScope.From(account),
            _ => Task.FromResult(account), TimeProvider.System, new InferencePayloadCodec());
        await sessions.InitializeAsync();
        return sessions;
    }

    private static async Task<string[]> TranscriptAsync(ISessionStore sessions, Guid sessionId) =>
        (await sessions.ReadTranscriptAsync(new ConversationOwner(sessionId), new TranscriptPage(null, 50), null))
            .Entries.Select(entry => entry.Text).ToArray();

    /// <summary>
    /// A fork at a checkpoint starts a session with the history and context up to it; a checkpoint
    /// of another session is refused; deleting the source, whose early history the fork shares,
    /// finishes and leaves the fork its turns.
    /// </summary>
    [Fact]
    public async Task AForkKeepsTheHistoryUpToItsCheckpointAfterTheSourceIsDeleted()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(AForkKeepsTheHistoryUpToItsCheckpointAfterTheSourceIsDeleted))) return;
        await using var store = await Store.OpenAsync();
        var sessions = await OpenAsync(store);
        var project = await sessions.CreateProjectAsync(Home, "Main");
        var session = await sessions.CreateSessionAsync(project.Id, "First", Model);
        var owner = new ConversationOwner(session.Id);
        await sessions.AppendTurnAsync(owner, "user", "question", null, null, null, null);
        var context = await sessions.CreateExecutionContextAsync(owner, Host);
        var committed = await sessions.CommitContextAsync(new ContextCommit(context.Id, context.StoreVersion, Host, Payload("context one")));
        await sessions.AppendTurnAsync(owner, "user", "later", null, null, null, null);

        var fork = await sessions.ForkAsync(session.Id, committed.Checkpoint!.Id, "Fork");
        Assert.Equal(("Fork", project.Id), (fork.Title, fork.ProjectId));
        Assert.Equal(["question"], await TranscriptAsync(sessions, fork.Id));
        Assert.Equal(["question", "later"], await TranscriptAsync(sessions, session.Id));
        Assert.Equal("context one", System.Text.Encoding.UTF8.GetString(
            (await sessions.ReadCurrentContextAsync(new ConversationOwner(fork.Id))).Context.CurrentPortableContext!.Content.Span));
        var other = await sessions.CreateSessionAsync(project.Id, "Other", Model);
        await Assert.ThrowsAnyAsync<Exception>(() => sessions.ForkAsync(other.Id, committed.Checkpoint.Id, "Wrong"));

        await sessions.DeleteSessionAsync(session.Id);
        Assert.Null(await sessions.ReadSessionAsync(session.Id));
        Assert.Equal(["question"], await TranscriptAsync(sessions, fork.Id));
    }

    /// <summary>
    /// A turn appended while a queue change is under way (a tool call while the prompt queue
    /// settles) stays on the session's path: the queue change, which read the session before,
    /// does not set its head back, so the next turn (the tool's result) follows the call.
    /// </summary>
    [Fact]
    public async Task ATurnAppendedDuringAQueueChangeStaysOnThePath()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(ATurnAppendedDuringAQueueChangeStaysOnThePath))) return;
        await using var store = await Store.OpenAsync();
        ISessionStore sessions = null!;
        ConversationOwner? during = null;
        sessions = await OpenAsync(store, async (operation, body, token) =>
        {
            var reply = await store.InvokeAsync(operation, body, token);
            if (operation == "sessions.read.queue" && during is { } owner)
            {
                during = null;
                await sessions.AppendTurnAsync(owner, "tool-call", "call", null, null, null, null, token);
            }
            return reply;
        });
        var project = await sessions.CreateProjectAsync(Home, "Main");
        var session = await sessions.CreateSessionAsync(project.Id, "First", Model);
        var owner = new ConversationOwner(session.Id);
        await sessions.AppendTurnAsync(owner, "user", "question", null, null, null, null);
        await sessions.EnqueueFromApplicationAsync(owner, "later");

        during = owner;
        await sessions.ClearPendingAsync(owner, _ => Payload("omitted"));
        await sessions.AppendTurnAsync(owner, "tool", "result", null, null, null, null);
        Assert.Equal(["question", "call", "result"], await TranscriptAsync(sessions, session.Id));
    }

    /// <summary>
    /// A prompt bound to the checkpoint cut just before it offers that boundary as its transcript
    /// entry's fork point, and a fork there starts before the prompt.
    /// </summary>
    [Fact]
    public async Task APromptBoundToItsBoundaryIsAForkPoint()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(APromptBoundToItsBoundaryIsAForkPoint))) return;
        await using var store = await Store.OpenAsync();
        var sessions = await OpenAsync(store);
        var project = await sessions.CreateProjectAsync(Home, "Main");
        var session = await sessions.CreateSessionAsync(project.Id, "First", Model);
        var owner = new ConversationOwner(session.Id);
        var prompt = await sessions.AppendTurnAsync(owner, "user", "question", null, null, null, null);
        var context = await sessions.CreateExecutionContextAsync(owner, Host);
        var before = (await sessions.CommitContextAsync(new ContextCommit(context.Id, context.StoreVersion, Host, Payload("before"),
            HistoryBeforeTurnId: prompt.Id))).Checkpoint!;
        var boundary = await sessions.BindForkCheckpointAsync(session.Id, before.Id, new InputForkCheckpoint(prompt.Id, before.HeadNodeId, before.Context));
        var entry = (await sessions.ReadTranscriptAsync(owner, new TranscriptPage(null, 50), null)).Entries.Single();
        Assert.Equal(new StoredCheckpointFork(boundary), entry.ForkPoint);
        Assert.Empty(await TranscriptAsync(sessions, (await sessions.ForkAsync(session.Id, boundary, "Fork")).Id));
    }

    /// <summary>
    /// A worker is listed under the session that started it (and not under another), and only the
    /// sessions of unarchived projects count as active.
    /// </summary>
    [Fact]
    public async Task AWorkerIsListedUnderItsSession()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(AWorkerIsListedUnderItsSession))) return;
        await using var store = await Store.OpenAsync();
        var sessions = await OpenAsync(store);
        var project = await sessions.CreateProjectAsync(Home, "Main");
        var session = await sessions.CreateSessionAsync(project.Id, "First", Model);
        var other = await sessions.CreateSessionAsync(project.Id, "Other", Model);
        var worker = await sessions.CreateWorkerAsync(new WorkerCreation(session.Id, "taldenix.workers", "Look into the parser", null, Model,
            new FileScopeSnapshot(Home, PermissionMode.ReadWrite, [new FileRoot(Home, true)]), new ExecutionPolicy(PermissionMode.ReadWrite, default, false, []),
            OutcomeDelivery: WorkerOutcomeDelivery.OriginatingSession));

        Assert.Equal(worker.Id, Assert.Single(await sessions.ListWorkersAsync(new BackgroundWorkerQuery(OriginatingSessionId: session.Id))).Id);
        Assert.Empty(await sessions.ListWorkersAsync(new BackgroundWorkerQuery(OriginatingSessionId: other.Id)));
        Assert.Equal(worker.Id, Assert.Single(await sessions.ListWorkersAsync(new BackgroundWorkerQuery(PluginId: "taldenix.workers"))).Id);
        Assert.Contains(await sessions.ListActiveSessionsAsync(), item => item.Id == other.Id);
        // Its planned workspace is acquired from the plan, once.
        var entered = await sessions.BeginWorkerWorkspaceAsync(worker.Id, worker.Revision);
        await Assert.ThrowsAsync<InvalidOperationException>(() => sessions.BeginWorkerWorkspaceAsync(worker.Id, entered.Revision));
        await sessions.FinishWorkerWorkspaceAsync(worker.Id, entered.Revision, new WorkerWorkspaceAcquisition(true, Home, false));
        await sessions.ArchiveProjectAsync(project.Id);
        Assert.DoesNotContain(await sessions.ListActiveSessionsAsync(), item => item.Id == other.Id);
    }

    /// <summary>
    /// An export writes each entity from its own pages of the service's export: an entity with no rows is
    /// empty, and sessions that span two pages are all written, under sessions alone.
    /// </summary>
    [Fact]
    public async Task AnExportWritesEachEntityFromItsOwnPages()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(AnExportWritesEachEntityFromItsOwnPages))) return;
        await using var store = await Store.OpenAsync();
        var sessions = await OpenAsync(store);
        var project = await sessions.CreateProjectAsync(Home, "Main");
        for (var i = 0; i <= Taldenix.Search.Service.Sessions.TranscriptStore.PageRows; i++)
            await sessions.CreateSessionAsync(project.Id, $"Session {i}", Model);
        var listed = (await sessions.ListSessionsAsync(project.Id, true)).Count;

        using var export = new MemoryStream();
        await ((MemorySessionStore)sessions).ExportAsync(export);
        export.Position = 0;
        var counts = await Taldenix.Agent.Host.Infrastructure.SessionExportFormat.ReadAsync(export, (_, _) => ValueTask.CompletedTask, false);
        Assert.Equal((1L, (long)listed, 0L), (counts["projects"], counts["sessions"], counts["usageReceipts"]));
    }

    /// <summary>
    /// A question asked of the human is open for its plugin and draws the session's attention
    /// (unless that plugin is hidden); answered, it is queued once as the tool's return and no
    /// longer open.
    /// </summary>
    [Fact]
    public async Task AHumanQuestionIsAskedAndAnsweredOnce()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(AHumanQuestionIsAskedAndAnsweredOnce))) return;
        await using var store = await Store.OpenAsync();
        var sessions = await OpenAsync(store);
        var project = await sessions.CreateProjectAsync(Home, "Main");
        var session = await sessions.CreateSessionAsync(project.Id, "First", Model);
        var runId = Guid.NewGuid();
        var asked = await sessions.AskHumanAsync(session.Id, runId, "call-1", "taldenix.questions",
            JsonDocument.Parse("""{"text":"Which one?"}""").RootElement, null, DateTimeOffset.UtcNow);
        Assert.Equal(ConversationCommandStatus.Accepted, asked.Status);
        Assert.Equal(asked.Question!.Id, Assert.Single(await sessions.ReadOpenHumanQuestionsAsync("taldenix.questions")).Id);
        Assert.True((await sessions.ReadSessionAttentionAsync(session.Id, new HashSet<string>())).OpenQuestion);
        Assert.False((await sessions.ReadSessionAttentionAsync(session.Id, new HashSet<string> { "taldenix.questions" })).OpenQuestion);

        var answer = new HumanQuestionOutcome(HumanQuestionState.Answered, JsonDocument.Parse("\"A\"").RootElement, "The user chose A.", "A");
        var closed = await sessions.CloseHumanQuestionAsync(asked.Question.Id, "taldenix.questions", answer, runId, null, DateTimeOffset.UtcNow);
        Assert.Equal(ConversationCommandStatus.Accepted, closed.Value.Status);
        Assert.Equal(InputOriginKind.ToolReturn, Assert.Single(closed.Queue.Items).Input.Origin.Kind);
        var again = await sessions.CloseHumanQuestionAsync(asked.Question.Id, "taldenix.questions", answer, runId, null, DateTimeOffset.UtcNow);
        Assert.Equal(ConversationCommandStatus.AlreadyAccepted, again.Value.Status);
        Assert.Single(again.Queue.Items);
        Assert.Empty(await sessions.ReadOpenHumanQuestionsAsync("taldenix.questions"));
        Assert.False((await sessions.ReadSessionAttentionAsync(session.Id, new HashSet<string>())).OpenQuestion);
    }

    /// <summary>A peer is held by the user when its session is paused, as its prompt queue is, and not when it is idle.</summary>
    [Fact]
    public async Task APausedSessionIsAUserHeldPeerAndAnIdleOneIsNot()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(APausedSessionIsAUserHeldPeerAndAnIdleOneIsNot))) return;
        await using var store = await Store.OpenAsync();
        var sessions = await OpenAsync(store);
        var project = await sessions.CreateProjectAsync(Home, "Main");
        await sessions.CreateSessionAsync(project.Id, "Idle", Model);
        var paused = new ConversationOwner((await sessions.CreateSessionAsync(project.Id, "Paused", Model)).Id);
        await sessions.SetSessionLifecycleAsync(await sessions.ReadSessionLifecycleAsync(paused) with { Status = SessionStatus.Paused });

        Assert.True((await sessions.ReadQueueAsync(paused)).Paused);
        Assert.Equal([("Idle", false), ("Paused", true)], (await sessions.ReadConversationPeersAsync(false))
            .Where(peer => peer.Title != "Main").Select(peer => (peer.Title, peer.Paused)).Order());
    }

    /// <summary>
    /// A session moves among its project's sessions and a project among the projects, each to the
    /// position asked within the list; an unknown one is not found; a save from a stale read is
    /// refused.
    /// </summary>
    [Fact]
    public async Task SessionsAndProjectsAreReordered()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(SessionsAndProjectsAreReordered))) return;
        await using var store = await Store.OpenAsync();
        var sessions = await OpenAsync(store);
        var project = await sessions.CreateProjectAsync(Home, "Main");
        var second = await sessions.CreateProjectAsync(Home, "Second");
        var first = await sessions.CreateSessionAsync(project.Id, "First", Model);
        var last = await sessions.CreateSessionAsync(project.Id, "Last", Model);

        Assert.Equal(new RosterReorderResult(RosterReorderStatus.Applied, 0), await sessions.ReorderSessionAsync(last.Id, 0));
        Assert.Equal(new[] { last.Id, first.Id }, (await sessions.ListSessionsAsync(project.Id, kind: ConversationKind.Session)).Select(item => item.Id));
        Assert.Equal(new RosterReorderResult(RosterReorderStatus.Applied, 1), await sessions.ReorderProjectAsync(project.Id, 5));
        Assert.Equal(new[] { second.Id, project.Id }, (await sessions.ListProjectsAsync()).Select(item => item.Id));
        Assert.Equal(RosterReorderResult.NotFound, await sessions.ReorderSessionAsync(Guid.NewGuid(), 0));

        var saved = await sessions.SaveSessionAsync(first with { Title = "Renamed" });
        Assert.Equal("Renamed", (await sessions.ReadSessionAsync(first.Id))!.Title);
        await Assert.ThrowsAsync<SessionStoreConcurrencyException>(() => sessions.SaveSessionAsync(first with { Title = "Stale" }));
        Assert.True((await sessions.SetSessionWorkspaceStateAsync(saved.Id, true, "no space")).WorkspaceBlocked);
    }
}
