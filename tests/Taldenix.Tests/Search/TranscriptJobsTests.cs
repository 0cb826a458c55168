using System.Security.Cryptography;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Tests.LocalServices;
using Xunit;
using Store = Taldenix.Tests.Search.TranscriptStoreTests.Store;

namespace Taldenix.Tests.Search;

/// <summary>The transcript jobs the Memory session store sends, through the store's own dispatch.</summary>
public sealed class TranscriptJobsTests
{
    private static HistoryNodeRowDto Node(Guid owner, string role) =>
        new() { Id = Guid.NewGuid(), Position = 0, OriginKind = 0, OriginId = owner, Role = role, Text = role };

    /// <summary>A user turn, a response in the context and a tool result on the owner's path.</summary>
    private static async Task<(Guid[] Turns, ModelResponseRowDto Response)> TurnsAsync(Store store, Guid owner, Guid context)
    {
        var turns = new Guid[3];
        turns[0] = (await store.CallAsync<AppendTurnArguments, AppendedTurn>("sessions.AppendTurn", new(owner, Node(owner, "user"), null, null!))).Value!.Node.Id;
        var message = new ChatMessageRowDto { Id = Guid.NewGuid(), Message = "{\"text\":\"found\"}" };
        var response = new ModelResponseRowDto { Id = Guid.NewGuid(), OriginKind = 0, OriginId = owner, ExecutionContextId = context, MessageId = message.Id, Execution = "{}" };
        turns[1] = (await store.CallAsync<RecordResponseArguments, RecordedTurnRows>("sessions.RecordModelResponse",
            new(owner, response, message, Node(owner, "assistant"), [], []))).Value!.Node.Id;
        var payload = new ToolResultPayloadRowDto { Id = Guid.NewGuid(), Payload = "{}" };
        var result = new ToolResultRowDto { Id = Guid.NewGuid(), OriginKind = 0, OriginId = owner, RunId = Guid.NewGuid(), InvocationId = "call-1", ToolId = "grep", Feature = "search", Disposition = 0, PayloadId = payload.Id };
        turns[2] = (await store.CallAsync<RecordToolResultArguments, RecordedToolResultRows>("sessions.RecordToolResult",
            new(owner, result, payload, Node(owner, "tool"), [], []))).Value!.Node.Id;
        return (turns, response);
    }

    private static CommitContextArguments Commit(ExecutionContextRowDto context, Guid owner, long? selection) =>
        new(new(context.Id, context.StoreVersion, owner, "{}", new("entries", 1, [], 0, [[1]], [SHA256.HashData([1])], 1, SHA256.HashData([1])),
            null, null, false, selection, null, Guid.NewGuid(), Guid.NewGuid()), new([], [], [], []));

    /// <summary>
    /// Opening with the registered application source answers the store's id, the same on
    /// every open and for every account; a source that was never registered is not found.
    /// </summary>
    [Fact]
    public async Task OpeningAnswersTheStoresId()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(OpeningAnswersTheStoresId))) return;
        await using var store = await Store.OpenAsync();
        foreach (var account in new[] { "account", "account", "another" })
            Assert.Equal(store.Identity, (await store.CallAsync<OpenArguments, OpenResult>("sessions.open", new(store.Application), account)).Value!.StoreId);
        var unknown = await store.CallAsync<OpenArguments, OpenResult>("sessions.open", new(Guid.NewGuid()));
        Assert.Equal(SessionErrorKind.NotFound, unknown.Error!.Kind);
    }

    /// <summary>
    /// Deleting a session takes several steps (its own rows, then its history, then the session
    /// with the worker it started) and reports finished once both are gone, while a session beside
    /// it keeps its turns; another account's delete finishes without touching it.
    /// </summary>
    [Fact]
    public async Task DeletingASessionRemovesItsTranscriptInSteps()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(DeletingASessionRemovesItsTranscriptInSteps))) return;
        await using var store = await Store.OpenAsync();
        var owner = await store.CreateAsync(0);
        var kept = await store.CreateAsync(0);
        var context = (await store.CallAsync<CreateContextArguments, ExecutionContextRowDto>("sessions.CreateExecutionContext", new(owner, "{}", 2))).Value!;
        Assert.Null((await store.CallAsync<CommitContextArguments, ContextStateDto>("sessions.CommitContext", Commit(context, owner, 0))).Error);
        await TurnsAsync(store, owner, context.Id);
        await store.CallAsync<AppendTurnArguments, AppendedTurn>("sessions.AppendTurn", new(kept, Node(kept, "user"), null, null!));
        var input = new InputDeliveryRowDto { Id = Guid.NewGuid(), OwnerId = owner, Text = "next" };
        Assert.Null((await store.CallAsync<EnqueueArguments, EnqueuedInput>("sessions.Enqueue", new(owner, input, [], [], [], null!))).Error);
        var worker = (await store.CallAsync<CreateWorkerArguments, StoredSessionDto>("sessions.CreateWorker", new(
            new SessionRowDto { Id = Guid.NewGuid(), Kind = 1, OriginatingSessionId = owner },
            new WorkerTurnRowDto { ResponseId = Guid.NewGuid(), Number = 0, Prompt = "summarise" }, [], new(0, 0)))).Value!.Row.Id;

        Assert.True((await store.CallAsync<OwnerChangeArguments, DeleteProgress>("sessions.DeleteSession", new(owner, null), "another")).Value!.Finished);
        Assert.Equal(3, (await store.CallAsync<OwnerArguments, TurnWindow>("sessions.ReadTurns", new(owner))).Value!.Count);

        int steps = 0;
        while (!(await store.CallAsync<OwnerChangeArguments, DeleteProgress>("sessions.DeleteSession", new(owner, null))).Value!.Finished)
            Assert.True(++steps < 10);
        Assert.True(steps >= 2);
        foreach (var gone in new[] { owner, worker })
            Assert.Equal(SessionErrorKind.NotFound, (await store.CallAsync<OwnerArguments, ContextSelectionDto>("sessions.ReadCurrentContext", new(gone))).Error!.Kind);
        Assert.Null((await store.CallAsync<IdArguments, CheckpointResult>("sessions.ReadCheckpoint", new(context.Id))).Value!.Checkpoint);
        Assert.Equal(1, (await store.CallAsync<OwnerArguments, TurnWindow>("sessions.ReadTurns", new(kept))).Value!.Count);
        Assert.True((await store.CallAsync<OwnerChangeArguments, DeleteProgress>("sessions.DeleteSession", new(owner, null))).Value!.Finished);
    }

    /// <summary>
    /// A transcript page walks the owner's path from its cursor, oldest or newest first, and hands
    /// the cursor of the next page on; a page by tool holds the tool's turns; each page carries the
    /// responses, messages and tool results of its turns. Another account's owner is not found.
    /// </summary>
    [Fact]
    public async Task TranscriptPagesWalkThePath()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(TranscriptPagesWalkThePath))) return;
        await using var store = await Store.OpenAsync();
        var owner = await store.CreateAsync(0);
        var context = (await store.CallAsync<CreateContextArguments, ExecutionContextRowDto>("sessions.CreateExecutionContext", new(owner, "{}", 2))).Value!;
        var (turns, response) = await TurnsAsync(store, owner, context.Id);
        async Task<TranscriptRows> PageAsync(TranscriptPageDto page) =>
            (await store.CallAsync<TranscriptArguments, TranscriptRows>("sessions.ReadTranscript", new(owner, page, "search"))).Value!;

        var first = await PageAsync(new(null, null, 2, false, null!));
        Assert.Equal(turns[..2], first.Nodes.Select(node => node.Id));
        Assert.Equal(1, first.Next);
        Assert.Equal(response.Id, Assert.Single(first.Responses).Id);
        Assert.Equal(response.MessageId, Assert.Single(first.Messages).Id);
        var last = await PageAsync(new(first.Next, null, 2, false, null!));
        Assert.Equal(turns[2], Assert.Single(last.Nodes).Id);
        Assert.Null(last.Next);
        Assert.Equal("grep", Assert.Single(last.Results).ToolId);
        Assert.Single(last.Payloads);
        var newest = await PageAsync(new(null, null, 2, true, null!));
        Assert.Equal(new[] { turns[2], turns[1] }, newest.Nodes.Select(node => node.Id));
        Assert.Equal(1, newest.Next);
        Assert.Equal(turns[0], Assert.Single((await PageAsync(new(null, newest.Next, 2, true, null!))).Nodes).Id);
        Assert.Equal(turns[2], Assert.Single((await PageAsync(new(null, null, 10, false, "grep"))).Nodes).Id);

        var foreign = await store.CallAsync<TranscriptArguments, TranscriptRows>("sessions.ReadTranscript", new(owner, new(null, null, 2, false, null!), null!), "another");
        Assert.Equal(SessionErrorKind.NotFound, foreign.Error!.Kind);
    }

    /// <summary>
    /// A model context reads the context's state with the owner's selected context and the
    /// responses that ran in it, which the path's response read returns with their messages; an
    /// owner that does not hold the context reads no context.
    /// </summary>
    [Fact]
    public async Task ModelContextCarriesItsResponses()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(ModelContextCarriesItsResponses))) return;
        await using var store = await Store.OpenAsync();
        var owner = await store.CreateAsync(0);
        var context = (await store.CallAsync<CreateContextArguments, ExecutionContextRowDto>("sessions.CreateExecutionContext", new(owner, "{}", 2))).Value!;
        Assert.Null((await store.CallAsync<CommitContextArguments, ContextStateDto>("sessions.CommitContext", Commit(context, owner, 0))).Error);
        var (_, response) = await TurnsAsync(store, owner, context.Id);

        var read = (await store.CallAsync<OwnerContextArguments, ModelContextRows>("sessions.ReadModelContext", new(owner, context.Id))).Value!;
        Assert.Equal((context.Id, (Guid?)context.Id), (read.Context.Context.Id, read.SelectedContextId));
        Assert.NotNull(read.Context.CheckpointContext);
        Assert.Equal(response.Id, Assert.Single(read.Responses).Id);
        var responses = (await store.CallAsync<ResponsesArguments, ResponseRows>("sessions.ReadModelResponses", new(owner, null))).Value!;
        Assert.Equal((response.Id, response.MessageId), (Assert.Single(responses.Responses).Id, Assert.Single(responses.Messages).Id));

        var other = await store.CreateAsync(0);
        Assert.Null((await store.CallAsync<OwnerContextArguments, ModelContextRows>("sessions.ReadModelContext", new(other, context.Id))).Value!.Context);
    }

    /// <summary>
    /// An import replaces the account's sessions and projects with the rows it sends, in the order
    /// the importer sends them (a session after the turns that refer to it, a turn before its
    /// parent), and its completion writes the usage summaries; a batch of another operation is
    /// refused and ends the import without committing it.
    /// </summary>
    [Fact]
    public async Task ImportReplacesTheAccountsSessions()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(ImportReplacesTheAccountsSessions))) return;
        await using var store = await Store.OpenAsync();
        var before = await store.CreateAsync(0);
        var operation = Guid.NewGuid();
        var project = new ProjectRowDto { Id = Guid.NewGuid(), Name = "Imported" };
        var session = new SessionRowDto { Id = Guid.NewGuid(), ProjectId = project.Id, OwnerPluginId = "taldenix.memory" };
        var root = Node(session.Id, "user");
        var child = Node(session.Id, "assistant") with { ParentId = root.Id, Position = 1 };
        Assert.Null((await store.CallAsync<ImportBeginArguments, NoResult>("sessions.import.begin", new(operation, null))).Error);
        foreach (TranscriptRowDto[] rows in new TranscriptRowDto[][] { [project], [child, root], [session with { HeadNodeId = child.Id }] })
            Assert.Null((await store.CallAsync<ImportRowsArguments, NoResult>("sessions.import.rows", new(operation, rows))).Error);
        var summary = new UsageSummaryRowDto { OwnerId = session.Id, InputTokens = 7, TotalTokens = 7, Coverage = 0, HasUnmeasuredHistory = false };
        Assert.Null((await store.CallAsync<ImportCompleteArguments, NoResult>("sessions.import.complete", new(operation, [summary]))).Error);

        Assert.Equal(new[] { root.Id, child.Id }, (await store.CallAsync<OwnerArguments, TurnWindow>("sessions.ReadTurns", new(session.Id))).Value!.Nodes.Select(node => node.Id));
        Assert.Equal(7, (await store.CallAsync<OwnerArguments, UsageResult>("sessions.ReadUsage", new(session.Id))).Value!.Summary.InputTokens);
        Assert.Equal(SessionErrorKind.NotFound, (await store.CallAsync<OwnerArguments, ContextSelectionDto>("sessions.ReadCurrentContext", new(before))).Error!.Kind);

        Assert.Null((await store.CallAsync<ImportBeginArguments, NoResult>("sessions.import.begin", new(Guid.NewGuid(), null))).Error);
        Assert.Equal(SessionErrorKind.InvalidOperation, (await store.CallAsync<ImportRowsArguments, NoResult>("sessions.import.rows", new(operation, [project with { Id = Guid.NewGuid() }]))).Error!.Kind);
        Assert.Equal(SessionErrorKind.NotFound, (await store.CallAsync<ImportCompleteArguments, NoResult>("sessions.import.complete", new(operation, []))).Error!.Kind);
        Assert.Equal(2, (await store.CallAsync<OwnerArguments, TurnWindow>("sessions.ReadTurns", new(session.Id))).Value!.Count);
    }

    /// <summary>
    /// A project is created with its project session and listed with it; it is saved against its
    /// revision (a stale one is refused), archived out of the list and restored; a session of it is
    /// read with its project, listed, archived and restored, and marked for resume. Another account
    /// sees none of it.
    /// </summary>
    [Fact]
    public async Task ProjectsAndSessionsAreKeptPerAccount()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(ProjectsAndSessionsAreKeptPerAccount))) return;
        await using var store = await Store.OpenAsync();
        var project = new ProjectRowDto { Id = Guid.NewGuid(), Name = "Orchard" };
        var main = new SessionRowDto { Id = Guid.NewGuid(), ProjectId = project.Id, Kind = 2, OwnerPluginId = "taldenix.memory" };
        Assert.Null((await store.CallAsync<CreateProjectArguments, ProjectRowDto>("sessions.CreateProject", new(project, main))).Error);
        async Task<ProjectWithSession[]> ProjectsAsync(bool archived = false, string account = "account") =>
            [.. (await store.CallAsync<ListProjectsArguments, ProjectList>("sessions.ListProjects", new(archived), account)).Value!.Projects];
        Assert.Equal(main.Id, Assert.Single(await ProjectsAsync(), listed => listed.Project.Id == project.Id).SessionId);

        var saved = (await store.CallAsync<SaveArguments<ProjectRowDto>, ProjectWithSession>("sessions.SaveProject", new(project with { WorkingDirectory = "/home/orchard" }))).Value!;
        Assert.Equal(("/home/orchard", 1L, main.Id), (saved.Project.WorkingDirectory, saved.Project.Revision, saved.SessionId));
        Assert.Equal(SessionErrorKind.Concurrency, (await store.CallAsync<SaveArguments<ProjectRowDto>, ProjectWithSession>("sessions.SaveProject", new(project))).Error!.Kind);
        await store.CallAsync<OwnerChangeArguments, NoResult>("sessions.ArchiveProject", new(project.Id, null!));
        Assert.DoesNotContain(await ProjectsAsync(), listed => listed.Project.Id == project.Id);
        Assert.Contains(await ProjectsAsync(true), listed => listed.Project.Id == project.Id);
        await store.CallAsync<OwnerChangeArguments, NoResult>("sessions.RestoreProject", new(project.Id, null!));
        Assert.Contains(await ProjectsAsync(), listed => listed.Project.Id == project.Id);

        var session = new SessionRowDto { Id = Guid.NewGuid(), Kind = 0, OwnerPluginId = "taldenix.memory" };
        Assert.Null((await store.CallAsync<CreateSessionArguments, StoredSessionDto>("sessions.CreateSession", new(project.Id, session))).Error);
        var read = (await store.CallAsync<IdArguments, SessionWithProject>("sessions.ReadSession", new(session.Id))).Value!;
        Assert.Equal((session.Id, project.Id), (read.Session.Row.Id, read.Project.Id));
        async Task<Guid[]> SessionsAsync() => [.. (await store.CallAsync<ListSessionsArguments, SessionList>("sessions.ListSessions", new(project.Id, false, 0))).Value!.Sessions.Select(listed => listed.Row.Id)];
        Assert.Equal(new[] { session.Id }, await SessionsAsync());
        await store.CallAsync<OwnerChangeArguments, NoResult>("sessions.ArchiveSession", new(session.Id, null!));
        Assert.Empty(await SessionsAsync());
        await store.CallAsync<OwnerChangeArguments, NoResult>("sessions.RestoreSession", new(session.Id, null!));
        Assert.Equal(new[] { session.Id }, await SessionsAsync());
        await store.CallAsync<IdsArguments, NoResult>("sessions.SaveResumeSessions", new([session.Id]));
        Assert.Equal(session.Id, Assert.Single((await store.CallAsync<NoArguments, IdList>("sessions.ReadResumeSessions", new())).Value!.Ids));

        Assert.Empty(await ProjectsAsync(true, "another"));
        Assert.Null((await store.CallAsync<IdArguments, SessionWithProject>("sessions.ReadSession", new(session.Id), "another")).Value);
        Assert.Empty((await store.CallAsync<NoArguments, IdList>("sessions.ReadResumeSessions", new(), "another")).Value!.Ids);
    }

    /// <summary>
    /// The reads a Memory transaction runs before it writes: a queue read carries the owner, its
    /// project and its inputs, a worker read the worker with its turn and the session that started
    /// it; another account reads none of them.
    /// </summary>
    [Fact]
    public async Task TransactionReadsCarryTheOwnersRows()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(TransactionReadsCarryTheOwnersRows))) return;
        await using var store = await Store.OpenAsync();
        var owner = await store.CreateAsync(0);
        var input = new InputDeliveryRowDto { Id = Guid.NewGuid(), OwnerId = owner, Text = "next" };
        Assert.Null((await store.CallAsync<EnqueueArguments, EnqueuedInput>("sessions.Enqueue", new(owner, input, [], [], [], null!))).Error);
        var queue = (await store.CallAsync<QueueReadArguments, SessionRowSet>("sessions.read.queue", new([owner]))).Value!.Rows;
        Assert.Equal(owner, Assert.Single(queue.OfType<SessionRowDto>()).Id);
        Assert.Single(queue.OfType<ProjectRowDto>());
        Assert.Equal(input.Id, Assert.Single(queue.OfType<InputDeliveryRowDto>()).Id);

        var worker = (await store.CallAsync<CreateWorkerArguments, StoredSessionDto>("sessions.CreateWorker", new(
            new SessionRowDto { Id = Guid.NewGuid(), Kind = 1, OriginatingSessionId = owner },
            new WorkerTurnRowDto { ResponseId = Guid.NewGuid(), Number = 0, Prompt = "summarise" }, [], new(0, 0)))).Value!.Row.Id;
        var rows = (await store.CallAsync<WorkerReadArguments, SessionRowSet>("sessions.read.worker", new(worker))).Value!.Rows;
        Assert.Equal(new[] { owner, worker }.Order(), rows.OfType<SessionRowDto>().Select(row => row.Id).Order());
        Assert.Single(rows.OfType<WorkerTurnRowDto>());
        Assert.Empty((await store.CallAsync<QueueReadArguments, SessionRowSet>("sessions.read.queue", new([owner]), "another")).Value!.Rows);
        Assert.Empty((await store.CallAsync<WorkerReadArguments, SessionRowSet>("sessions.read.worker", new(worker), "another")).Value!.Rows);
    }
}
