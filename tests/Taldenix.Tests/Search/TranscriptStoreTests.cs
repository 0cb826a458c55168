using System.Security.Cryptography;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Sessions;
using Taldenix.Search.Service.Storage;
using Taldenix.Tests.LocalServices;
using Xunit;

namespace Taldenix.Tests.Search;

public sealed class TranscriptStoreTests
{
    /// <summary>
    /// The session operations the Memory session store sends, through the store's own dispatch: a
    /// worker created in a project reads back as a worker, its execution contexts take the next
    /// sequence, clearing its history appends the notice and bumps the context selection, and
    /// another account finds none of it.
    /// </summary>
    [Fact]
    public async Task SessionOperationsRouteToTheStore()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(SessionOperationsRouteToTheStore))) return;
        await using var store = await Store.OpenAsync();
        var worker = await store.CreateAsync(1);
        Assert.Equal(worker, (await store.CallAsync<IdArguments, SessionResult>("sessions.ReadWorker", new(worker))).Value!.Session.Row.Id);

        Assert.Equal(0, (await store.CallAsync<CreateContextArguments, ExecutionContextRowDto>("sessions.CreateExecutionContext", new(worker, "{}", 2))).Value!.Sequence);
        Assert.Equal(1, (await store.CallAsync<CreateContextArguments, ExecutionContextRowDto>("sessions.CreateExecutionContext", new(worker, "{}", 2))).Value!.Sequence);

        var cleared = (await store.CallAsync<ClearHistoryArguments, SessionRowDto>("sessions.ClearSessionHistory", new(worker, "History cleared."))).Value!;
        Assert.NotNull(cleared.HeadNodeId);
        Assert.Equal(1, cleared.ContextSelectionRevision);
        var selection = (await store.CallAsync<OwnerArguments, ContextSelectionDto>("sessions.ReadCurrentContext", new(worker))).Value!;
        Assert.Equal(1, selection.Revision);

        var foreign = await store.CallAsync<OwnerArguments, ContextSelectionDto>("sessions.ReadCurrentContext", new(worker), "another");
        Assert.Equal(SessionErrorKind.NotFound, foreign.Error!.Kind);
    }

    /// <summary>
    /// A context commit stores the context as a delta under a checkpoint at the next store version
    /// and selects the context; a later commit, carried by a decided-change write, that shares the
    /// leading entry keeps it through the parent delta; a commit against a stale store version, or
    /// from another account, changes nothing. Activating another context needs the current
    /// selection revision; the contexts list in sequence order; the usage summary reads for the
    /// account alone.
    /// </summary>
    [Fact]
    public async Task CommitContextStoresCheckpointsAndRefusesStaleVersions()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(CommitContextStoresCheckpointsAndRefusesStaleVersions))) return;
        await using var store = await Store.OpenAsync();
        var owner = await store.CreateAsync(0);
        var context = (await store.CallAsync<CreateContextArguments, ExecutionContextRowDto>("sessions.CreateExecutionContext", new(owner, "{}", 2))).Value!;
        static ContextSplitDto Split(params byte[][] entries) => new("entries", 1, [], 0, entries,
            [.. entries.Select(entry => SHA256.HashData(entry))], entries.Sum(entry => entry.Length), SHA256.HashData([.. entries.SelectMany(entry => entry)]));
        CommitContextArguments Commit(long version, long? selection, ContextSplitDto split) =>
            new(new(context.Id, version, owner, "{}", split, null, null, false, selection, null, Guid.NewGuid(), Guid.NewGuid()), new([], [], [], []));

        var first = await store.CallAsync<CommitContextArguments, ContextStateDto>("sessions.CommitContext", Commit(context.StoreVersion, 0, Split([1], [2])));
        Assert.Equal(context.StoreVersion + 1, first.Value!.Context.StoreVersion);
        Assert.Equal(context.Id, (await store.CallAsync<OwnerArguments, ContextSelectionDto>("sessions.ReadCurrentContext", new(owner))).Value!.Context!.Context.Id);
        var firstDelta = (await store.CallAsync<IdArguments, CheckpointResult>("sessions.ReadCheckpoint", new(context.Id))).Value!.Context.Delta.Id;

        var second = await store.CallAsync<SessionWriteArguments, SessionWriteResult>("sessions.CompleteRun",
            new(new([], [Commit(context.StoreVersion + 1, null, Split([1], [3])).Commit], [], []), [owner]));
        Assert.Equal(owner, Assert.Single(second.Value!.Queues).OwnerId);
        var read = (await store.CallAsync<IdArguments, CheckpointResult>("sessions.ReadCheckpoint", new(context.Id))).Value!;
        Assert.Equal(Assert.Single(second.Value.Contexts).Checkpoint!.Id, read.Checkpoint.Id);
        Assert.Equal(firstDelta, read.Context.Delta.ParentDeltaId);
        Assert.Equal(new byte[][] { [1], [3] }, read.Context.Entries);

        var stale = await store.CallAsync<CommitContextArguments, ContextStateDto>("sessions.CommitContext", Commit(context.StoreVersion, null, Split([4])));
        Assert.Equal(SessionErrorKind.Concurrency, stale.Error!.Kind);
        var foreign = await store.CallAsync<CommitContextArguments, ContextStateDto>("sessions.CommitContext", Commit(context.StoreVersion + 2, null, Split([4])), "another");
        Assert.Equal(SessionErrorKind.NotFound, foreign.Error!.Kind);
        Assert.Equal(read.Checkpoint.Id, (await store.CallAsync<IdArguments, CheckpointResult>("sessions.ReadCheckpoint", new(context.Id))).Value!.Checkpoint.Id);

        var later = (await store.CallAsync<CreateContextArguments, ExecutionContextRowDto>("sessions.CreateExecutionContext", new(owner, "{}", 2))).Value!;
        Assert.Equal(SessionErrorKind.Concurrency, (await store.CallAsync<ActivateContextArguments, ContextSelectionDto>("sessions.ActivateContext", new(owner, 0, later.Id, later.StoreVersion))).Error!.Kind);
        var activated = (await store.CallAsync<ActivateContextArguments, ContextSelectionDto>("sessions.ActivateContext", new(owner, 1, later.Id, later.StoreVersion))).Value!;
        Assert.Equal((2L, later.Id), (activated.Revision, activated.Context.Context.Id));
        Assert.Equal(new[] { context.Id, later.Id }, (await store.CallAsync<OwnerArguments, ContextList>("sessions.ListContexts", new(owner))).Value!.Contexts.Select(state => state.Context.Id));
        Assert.Equal(owner, (await store.CallAsync<OwnerArguments, UsageResult>("sessions.ReadUsage", new(owner))).Value!.Summary.OwnerId);
        Assert.Equal(SessionErrorKind.NotFound, (await store.CallAsync<OwnerArguments, UsageResult>("sessions.ReadUsage", new(owner), "another")).Error!.Kind);
    }

    /// <summary>
    /// A user turn, a model response with a preview of a file, and a tool result form the owner's
    /// active path: the turn reads return it with the result, payload and preview, the recent,
    /// before-turn and from-sequence windows cut it, the file is granted, a tool result recorded
    /// twice stands once, and an anchor that is not on the owner's path is not found.
    /// </summary>
    [Fact]
    public async Task TurnWindowsReadTheActivePath()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(TurnWindowsReadTheActivePath))) return;
        await using var store = await Store.OpenAsync();
        var owner = await store.CreateAsync(0);
        var context = (await store.CallAsync<CreateContextArguments, ExecutionContextRowDto>("sessions.CreateExecutionContext", new(owner, "{}", 2))).Value!;
        HistoryNodeRowDto Node(string role) => new() { Id = Guid.NewGuid(), Position = 0, OriginKind = 0, OriginId = owner, Role = role, Text = role };
        var turns = new Guid[3];
        turns[0] = (await store.CallAsync<AppendTurnArguments, AppendedTurn>("sessions.AppendTurn", new(owner, Node("user"), null, null!))).Value!.Node.Id;
        var message = new ChatMessageRowDto { Id = Guid.NewGuid(), Message = "{}" };
        var file = new PreviewRecordRowDto { Id = Guid.NewGuid(), Name = "plan.md", MediaType = "text/markdown", SourcePath = "/home/plan.md" };
        turns[1] = (await store.CallAsync<RecordResponseArguments, RecordedTurnRows>("sessions.RecordModelResponse", new(owner,
            new() { Id = Guid.NewGuid(), OriginKind = 0, OriginId = owner, ExecutionContextId = context.Id, MessageId = message.Id }, message,
            Node("assistant"), [file], [new() { Position = 0, PreviewId = file.Id }]))).Value!.Node.Id;
        var payload = new ToolResultPayloadRowDto { Id = Guid.NewGuid(), Payload = "{\"lines\":3}" };
        var result = new ToolResultRowDto { Id = Guid.NewGuid(), OriginKind = 0, OriginId = owner, RunId = Guid.NewGuid(), InvocationId = "call-1", ToolId = "grep", Disposition = 0, PayloadId = payload.Id };
        RecordToolResultArguments Tool() => new(owner, result, payload, Node("tool"), [], []);
        turns[2] = (await store.CallAsync<RecordToolResultArguments, RecordedToolResultRows>("sessions.RecordToolResult", Tool())).Value!.Node.Id;
        var again = (await store.CallAsync<RecordToolResultArguments, RecordedToolResultRows>("sessions.RecordToolResult", Tool())).Value!;
        Assert.True(again.Existing);
        Assert.Equal(turns[2], again.Node.Id);

        var all = (await store.CallAsync<OwnerArguments, TurnWindow>("sessions.ReadTurns", new(owner))).Value!;
        Assert.Equal(turns, all.Nodes.Select(node => node.Id));
        Assert.Equal(3, all.Count);
        Assert.Equal(result.Id, Assert.Single(all.Results).Id);
        Assert.Equal(payload.Payload, Assert.Single(all.Payloads).Payload);
        Assert.Equal((turns[1], file.Id), Assert.Single(all.Previews) is var preview ? (preview.HolderId, preview.PreviewId) : default);
        Assert.Equal(file.Id, Assert.Single((await store.CallAsync<OwnerArguments, GrantList>("sessions.ReadAttachmentGrants", new(owner))).Value!.Grants).PreviewId);
        async Task<Guid[]> WindowAsync(string operation, TurnWindowArguments arguments) =>
            [.. (await store.CallAsync<TurnWindowArguments, TurnWindow>(operation, arguments)).Value!.Nodes.Select(node => node.Id)];
        Assert.Equal(turns[1..], await WindowAsync("sessions.ReadRecentTurns", new(owner, 2, null, 0)));
        Assert.Equal(turns[..2], await WindowAsync("sessions.ReadTurnsBefore", new(owner, 10, turns[2], 0)));
        Assert.Equal(turns[1..], await WindowAsync("sessions.ReadTurnsFrom", new(owner, int.MaxValue, null, 1)));

        var other = await store.CreateAsync(0);
        var off = await store.CallAsync<TurnWindowArguments, TurnWindow>("sessions.ReadTurnsBefore", new(other, 10, turns[2], 0));
        Assert.Equal(SessionErrorKind.NotFound, off.Error!.Kind);
    }

    /// <summary>
    /// An enqueued input stands in the owner's queue (another account cannot enqueue there); a turn
    /// appended from it takes over its previews and grants the owner the one preview that has a
    /// path; the grant list shows it to the owner and to no other account, and another owner's
    /// input cannot be appended. A worker created with a link to the file on its first turn is
    /// granted it too, unless the conversation's revision has moved on.
    /// </summary>
    [Fact]
    public async Task AppendedInputsGrantTheirPreviews()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(AppendedInputsGrantTheirPreviews))) return;
        await using var store = await Store.OpenAsync();
        var owner = await store.CreateAsync(0);
        var file = new PreviewRecordRowDto { Id = Guid.NewGuid(), Name = "notes.txt", MediaType = "text/plain", SourcePath = "/home/notes.txt" };
        var image = new PreviewRecordRowDto { Id = Guid.NewGuid(), Name = "pasted.png", MediaType = "image/png" };
        var input = new InputDeliveryRowDto { Id = Guid.NewGuid(), OwnerId = owner, Text = "look" };
        var enqueued = await store.CallAsync<EnqueueArguments, EnqueuedInput>("sessions.Enqueue", new(owner, input, [], [file, image],
            [new() { InputId = input.Id, Position = 0, PreviewId = file.Id }, new() { InputId = input.Id, Position = 1, PreviewId = image.Id }], null!));
        Assert.Equal(input.Id, Assert.Single(enqueued.Value!.Queue.Queue).PromptId);
        Assert.Equal(input.Id, Assert.Single((await store.CallAsync<OwnerArguments, QueueSnapshotDto>("sessions.ReadQueue", new(owner))).Value!.Inputs).Id);
        var foreign = await store.CallAsync<EnqueueArguments, EnqueuedInput>("sessions.Enqueue", new(owner, input with { Id = Guid.NewGuid() }, [], [], [], null!), "another");
        Assert.Equal(SessionErrorKind.NotFound, foreign.Error!.Kind);
        HistoryNodeRowDto Node() => new() { Id = Guid.NewGuid(), Position = 0, OriginKind = 0, OriginId = owner, Role = "user", Text = "look" };

        var appended = (await store.CallAsync<AppendTurnArguments, AppendedTurn>("sessions.AppendTurn", new(owner, Node(), input.Id, null!))).Value!;
        Assert.Equal(new[] { file.Id, image.Id }, appended.Previews.Select(preview => preview.PreviewId));
        var grant = Assert.Single(appended.Grants);
        Assert.Equal((owner, file.Id, file.SourcePath), (grant.SessionId, grant.PreviewId, grant.Path));
        Assert.Equal(2, (await store.CallAsync<OwnerArguments, TurnWindow>("sessions.ReadTurns", new(owner))).Value!.Previews.Count(preview => preview.HolderId == appended.Node.Id));
        Assert.Equal(file.Id, Assert.Single((await store.CallAsync<OwnerArguments, GrantList>("sessions.ReadAttachmentGrants", new(owner))).Value!.Grants).PreviewId);
        Assert.Empty((await store.CallAsync<OwnerArguments, GrantList>("sessions.ReadAttachmentGrants", new(owner), "another")).Value!.Grants);

        var other = await store.CreateAsync(0);
        var refused = await store.CallAsync<AppendTurnArguments, AppendedTurn>("sessions.AppendTurn", new(other, Node() with { OriginId = other }, input.Id, null!));
        Assert.Equal(SessionErrorKind.NotFound, refused.Error!.Kind);

        CreateWorkerArguments Worker(long revision) => new(new SessionRowDto { Id = Guid.NewGuid(), Kind = 1, OriginatingSessionId = owner },
            new WorkerTurnRowDto { ResponseId = Guid.NewGuid(), Number = 0, Prompt = "summarise" }, [new() { Position = 0, PreviewId = file.Id }], new(revision, 0));
        var worker = (await store.CallAsync<CreateWorkerArguments, StoredSessionDto>("sessions.CreateWorker", Worker(0))).Value!;
        Assert.Equal(worker.Row.Id, Assert.Single(worker.Turns).WorkerId);
        Assert.Equal(file.Id, Assert.Single((await store.CallAsync<OwnerArguments, GrantList>("sessions.ReadAttachmentGrants", new(worker.Row.Id))).Value!.Grants).PreviewId);
        Assert.Equal(SessionErrorKind.Concurrency, (await store.CallAsync<CreateWorkerArguments, StoredSessionDto>("sessions.CreateWorker", Worker(5))).Error!.Kind);
    }

    /// <summary>A transcript store on a fresh PostgreSQL store, with one project of the account.</summary>
    internal sealed class Store : IAsyncDisposable
    {
        private readonly ServiceScope scope = new();
        private readonly Guid connection = Guid.NewGuid();
        private readonly Guid project = Guid.NewGuid();
        private PostgreSqlStore? postgres;
        private TranscriptStore? store;
        internal Guid Identity { get; } = Guid.NewGuid();
        /// <summary>The application source the Memory session store registers before it opens.</summary>
        internal Guid Application { get; } = Guid.NewGuid();

        internal static async Task<Store> OpenAsync()
        {
            var opened = new Store();
            opened.postgres = await PostgreSqlStore.StartAsync(opened.scope.Root, default);
            var contexts = new MemoryDbContextFactory(() => new(() => opened.postgres.DataSource, false));
            await new SearchStoreInitializer(contexts).InitializeAsync(opened.Identity);
            await using (var data = contexts.CreateDbContext())
            {
                data.Set<ProjectRow>().Add(new ProjectRow { Id = opened.project, AccountKey = "account", Name = "Garden" });
                data.Set<SourceRow>().Add(new SourceRow { Id = opened.Application, Name = "Taldenix", Kind = 1, Application = "taldenix" });
                await data.SaveChangesAsync();
            }
            opened.store = new TranscriptStore(contexts, Path.Combine(opened.scope.Root, "staging"), new StoreDatabase(contexts));
            return opened;
        }

        internal async Task<SessionReply<TResult>> CallAsync<TArgs, TResult>(string operation, TArgs arguments, string account = "account") =>
            SessionWire.Read<SessionReply<TResult>>(await store!.HandleAsync(operation, connection,
                SessionWire.Write(new SessionRequest<TArgs>(account, arguments)), default));

        /// <summary>Hands a session request to the store as the search service's dispatcher does.</summary>
        internal Task<byte[]> InvokeAsync(string operation, byte[] body, CancellationToken token) =>
            store!.HandleAsync(operation, connection, body, token);

        /// <summary>A session of the given kind (0 a conversation, 1 a worker) in the project.</summary>
        internal async Task<Guid> CreateAsync(int kind)
        {
            var id = Guid.NewGuid();
            var created = await CallAsync<CreateSessionArguments, StoredSessionDto>("sessions.CreateSession",
                new(project, new SessionRowDto { Id = id, Kind = kind, OwnerPluginId = "taldenix.memory" }));
            Assert.Null(created.Error);
            return id;
        }

        public async ValueTask DisposeAsync()
        {
            if (postgres is not null) await postgres.DisposeAsync();
            scope.Dispose();
        }
    }
}
