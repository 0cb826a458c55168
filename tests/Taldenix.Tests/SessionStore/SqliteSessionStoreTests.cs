/*
 * Exercises the SQLite-backed ISessionStore end to end against a real database file in a fresh
 * temporary directory. Compose builds a service provider whose session storage is registered
 * through AddSqliteSessionStorage at a chosen location. InitializeAsync resolves the store and
 * then opens its SessionDatabase before any test calls the store. The tests cover saving with
 * revision checks, the prompt queue's claim and resolve cycle, transcripts, archive and delete,
 * questions, context checkpoints, forks, compaction proposals and workers. Export and import run
 * between two providers composed over the same home. DisposeAsync releases the provider and pooled
 * connections before it deletes the directory.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Persist;
using Xunit;

namespace Taldenix.Tests.SessionStore;

// The SQLite store as SqliteSessionStorePlugin composes it: AddSqliteSessionStorage's private
// provider, opened through its SessionDatabase.
public sealed class SqliteSessionStoreTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own directory and
    /// therefore its own database, settings and persist folders.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("sqlite-store-").FullName;
    /// <summary>
    /// Assigned in InitializeAsync, which IAsyncLifetime runs before each test, so the
    /// null-forgiving initial value is never read.
    /// </summary>
    private ServiceProvider provider = null!;
    private ISessionStore store = null!;

    private static readonly ModelSelection Model = new(new ModelRoute("local", "stand-in", "model"));
    /// <summary>
    /// A host-owned execution context configuration, used where a test commits portable context
    /// payloads rather than a native provider handle.
    /// </summary>
    private static readonly ExecutionContextConfiguration Host = new(Model, LlmAgentOwnership.Host);

    /// <summary>
    /// Wraps text as UTF-8 bytes under format "test.text", version 1; Text reverses it, so
    /// Text(Payload("summary")) gives "summary" back.
    /// </summary>
    private static InferencePayload Payload(string text) => new(new InferencePayloadFormat("test.text", 1), System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// The null-forgiving operator means a null payload throws NullReferenceException here, which
    /// fails the calling test.
    /// </summary>
    private static string Text(InferencePayload? payload) => System.Text.Encoding.UTF8.GetString(payload!.Content.Span);

    /// <summary>
    /// Reads one page of at most 50 entries from the start (null cursor) and keeps only the texts,
    /// which is enough for tests that append two turns.
    /// </summary>
    private async Task<string[]> TranscriptAsync(Guid sessionId) =>
        (await store.ReadTranscriptAsync(new ConversationOwner(sessionId), new TranscriptPage(null, 50), null))
            .Entries.Select(entry => entry.Text).ToArray();

    public async Task InitializeAsync()
    {
        // The store lives under home/sessions, so the import tests can compose a second store
        // under home/target beside it without touching its files.
        provider = Compose(Path.Combine(home, "sessions"));
        store = provider.GetRequiredService<ISessionStore>();
        // Opened after the store is resolved and before any test runs, so every store call in the
        // tests finds the database ready.
        await provider.GetRequiredService<SessionDatabase>().OpenAsync(CancellationToken.None);
    }

    /// <summary>
    /// Builds an independent provider for a given store location while sharing this test's settings
    /// and persist folders; the import tests call it a second time for a target store.
    /// </summary>
    private ServiceProvider Compose(string location)
    {
        // Settings are read from and written under the temporary home, so no user settings outside
        // it are touched.
        var locations = new SettingsLocations(home);
        var settings = new CoreSettings(new JsonSettingsProvider(locations), locations);
        var persist = new OsUserPersist(Path.Combine(home, "persist"));
        // The store's own location is set, so the data-store locations are never asked (and the
        // work stops they hold never reach the sessions).
        var dataStore = new DataStoreLocations(settings, locations, persist,
            new WorkStops(null!, settings, TimeProvider.System, Log.Logger, null), Log.Logger);
        // Registers the services the tests resolve from the provider: ISessionStore,
        // SessionDatabase and SessionDataStore.
        return new ServiceCollection().AddSqliteSessionStorage(new PosixSessionStoreLocks(), persist,
            new SessionStoreOptions { Location = location }, dataStore,
            TimeProvider.System, Log.Logger, new InferencePayloadCodec()).BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        // The provider is disposed first so the store's own connections are closed before the
        // pools are cleared.
        await provider.DisposeAsync();
        // Microsoft.Data.Sqlite pools connections and keeps their files open after Dispose;
        // clearing the pools releases them so the recursive delete does not fail on a file still
        // in use.
        SqliteConnection.ClearAllPools();
        Directory.Delete(home, recursive: true);
    }

    [Fact]
    public async Task A_session_is_saved_and_read_back()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var created = await store.CreateSessionAsync(project.Id, "First", Model);
        // SaveSessionAsync returns the session at its new revision, which the read below must
        // report.
        var renamed = await store.SaveSessionAsync(created with { Title = "Renamed" });

        var read = await store.ReadSessionAsync(created.Id);
        Assert.NotNull(read);
        Assert.Equal("Renamed", read.Title);
        Assert.Equal(Model, read.Model);
        Assert.Equal(renamed.Revision, read.Revision);
        // The default listing of the project includes the saved session.
        Assert.Contains(await store.ListSessionsAsync(project.Id), session => session.Id == created.Id);
    }

    [Fact]
    public async Task A_save_from_a_stale_read_is_refused()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var created = await store.CreateSessionAsync(project.Id, "First", Model);
        // This save moves the stored revision past the one that created still carries.
        await store.SaveSessionAsync(created with { Title = "Second" });

        // created still holds the revision from before the first save, so this write is refused as
        // a conflict rather than overwriting "Second".
        await Assert.ThrowsAsync<SessionStoreConcurrencyException>(
            () => store.SaveSessionAsync(created with { Title = "Third" }));
        Assert.Equal("Second", (await store.ReadSessionAsync(created.Id))!.Title);
    }

    [Fact]
    public async Task A_prompt_is_claimed_only_at_the_current_queue_revision_and_leaves_the_queue_once_accepted()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var owner = new ConversationOwner((await store.CreateSessionAsync(project.Id, "First", Model)).Id);
        // EnqueueAsync returns both the queued item (Value) and the queue after the change,
        // including its new revision.
        var queued = await store.EnqueueAsync(owner, new PromptInput("hello", []));
        Assert.Equal("hello", Assert.Single(queued.Queue.Items).Input.Input.Text);

        // For example, if the enqueue left the queue at revision n, a claim at n - 1 claims
        // nothing and returns an empty list instead of throwing.
        var stale = await store.TryClaimAsync(owner, queued.Queue.Revision - 1, Guid.NewGuid());
        Assert.Empty(stale.Value);
        // At the current revision the pending prompt is claimed; it stays in the queue, marked
        // Claimed, until its claim is resolved.
        var claimed = await store.TryClaimAsync(owner, queued.Queue.Revision, Guid.NewGuid());
        Assert.Equal(queued.Value.Id, Assert.Single(claimed.Value).Input.Id);
        Assert.Equal(PromptState.Claimed, Assert.Single(claimed.Queue.Items).State);

        // Accepting the claim removes the prompt, so the returned queue is empty.
        var resolved = await store.ResolveClaimsAsync(owner, claimed.Value, InputAcceptance.Accepted);
        Assert.Empty(resolved.Items);
    }

    [Fact]
    public async Task Queued_prompts_are_claimed_in_the_order_they_were_queued()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var owner = new ConversationOwner((await store.CreateSessionAsync(project.Id, "First", Model)).Id);
        await store.EnqueueAsync(owner, new PromptInput("first", []));
        var queued = await store.EnqueueAsync(owner, new PromptInput("second", []));

        // Even at the revision after both enqueues, one claim returns a single item, and it is the
        // earlier prompt.
        var claimed = await store.TryClaimAsync(owner, queued.Queue.Revision, Guid.NewGuid());
        Assert.Equal("first", Assert.Single(claimed.Value).Input.Input.Text);
    }

    [Fact]
    public async Task After_a_restart_a_claimed_user_prompt_is_not_sent_again_and_an_application_prompt_returns_to_the_queue()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var user = new ConversationOwner((await store.CreateSessionAsync(project.Id, "First", Model)).Id);
        var application = new ConversationOwner((await store.CreateSessionAsync(project.Id, "Second", Model)).Id);
        // The two prompts sit in separate sessions so each origin's recovery can be checked on its
        // own queue.
        var fromUser = await store.EnqueueAsync(user, new PromptInput("from the user", []));
        var fromApplication = await store.EnqueueFromApplicationAsync(application, "from the application");
        // Both prompts are claimed before recovery, so RecoverQueuesAsync sees two claimed items
        // of different origins.
        Assert.Single((await store.TryClaimAsync(user, fromUser.Queue.Revision, Guid.NewGuid())).Value);
        Assert.Single((await store.TryClaimAsync(application, fromApplication.Queue.Revision, Guid.NewGuid())).Value);

        // The callback ignores its argument and returns a fixed payload; the assertions only look
        // at the recovered queues, which are keyed by owner.
        var recovered = await store.RecoverQueuesAsync(_ => Payload("omitted"));
        // The user's claimed prompt is dropped, while the application's claimed prompt is put back
        // as Pending.
        Assert.Empty(recovered[user].Items);
        var item = Assert.Single(recovered[application].Items);
        Assert.Equal(("from the application", PromptState.Pending), (item.Input.Input.Text, item.State));
    }

    [Fact]
    public async Task The_transcript_pages_the_history_oldest_first()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var owner = new ConversationOwner((await store.CreateSessionAsync(project.Id, "First", Model)).Id);
        // AppendTurnAsync takes the role and text; the remaining arguments are left null here.
        await store.AppendTurnAsync(owner, "user", "question", null, null, null, null);
        await store.AppendTurnAsync(owner, "assistant", "answer", null, null, null, null);

        // A page size of 1 returns only the oldest turn, with a cursor pointing past it.
        var first = await store.ReadTranscriptAsync(owner, new TranscriptPage(null, 1), null);
        Assert.Equal("question", Assert.Single(first.Entries).Text);
        Assert.NotNull(first.NextCursor);
        // Resuming from the cursor with room for 10 returns the single remaining turn; the null
        // cursor then marks the end of the history.
        var rest = await store.ReadTranscriptAsync(owner, new TranscriptPage(first.NextCursor, 10), null);
        var entry = Assert.Single(rest.Entries);
        Assert.Equal(("assistant", "answer"), (entry.Role, entry.Text));
        Assert.Null(rest.NextCursor);
    }

    [Fact]
    public async Task An_archived_session_is_listed_only_with_the_archive_and_a_deleted_one_is_gone()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var kept = await store.CreateSessionAsync(project.Id, "Kept", Model);
        var owner = new ConversationOwner(kept.Id);
        // A pending prompt and a transcript turn give the session dependent rows, so the archive
        // and the delete below act on a session that has them.
        await store.EnqueueAsync(owner, new PromptInput("pending", []));
        await store.AppendTurnAsync(owner, "user", "question", null, null, null, null);

        await store.ArchiveSessionAsync(kept.Id);
        // Archiving hides the session from the default listing, while showArchived: true still
        // lists it.
        Assert.DoesNotContain(await store.ListSessionsAsync(project.Id), session => session.Id == kept.Id);
        Assert.Contains(await store.ListSessionsAsync(project.Id, showArchived: true), session => session.Id == kept.Id);

        await store.DeleteSessionAsync(kept.Id);
        // After the delete the session reads as null instead of throwing.
        Assert.Null(await store.ReadSessionAsync(kept.Id));
    }

    /// <summary>A peer is held by the user when its session is paused, as its prompt queue is, and not when it is idle.</summary>
    [Fact]
    public async Task A_paused_session_is_a_user_held_peer_and_an_idle_one_is_not()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        await store.CreateSessionAsync(project.Id, "Idle", Model);
        var paused = new ConversationOwner((await store.CreateSessionAsync(project.Id, "Paused", Model)).Id);
        // Reads the session's lifecycle and writes it back with only its status changed to Paused.
        await store.SetSessionLifecycleAsync(await store.ReadSessionLifecycleAsync(paused) with { Status = SessionStatus.Paused });

        // Pausing the session through its lifecycle also shows up as a paused prompt queue.
        Assert.True((await store.ReadQueueAsync(paused)).Paused);
        // Peers titled Main are dropped so that only the two sessions created here are compared;
        // Order sorts the tuples by title, which puts Idle before Paused.
        Assert.Equal([("Idle", false), ("Paused", true)], (await store.ReadConversationPeersAsync(false))
            .Where(peer => peer.Title != "Main").Select(peer => (peer.Title, peer.Paused)).Order());
    }

    /// <summary>A queue read (each sessions snapshot reads one per session) takes no write lock, so a
    /// write held meanwhile, as a turn's recording holds it, does not keep it for the busy timeout.</summary>
    [Fact]
    public async Task A_queue_read_does_not_wait_for_a_write_held_meanwhile()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var owner = new ConversationOwner((await store.CreateSessionAsync(project.Id, "Reading", Model)).Id);
        // Single fails the test if the store left no database file, or more than one, under home.
        var file = Directory.GetFiles(home, "agent-ds.sqlite3", SearchOption.AllDirectories).Single();
        // A second, separate connection to the same file, outside the store, is used to hold the
        // lock.
        await using var writer = new SqliteConnection($"Data Source={file}");
        await writer.OpenAsync();
        // With deferred: false Microsoft.Data.Sqlite begins an immediate transaction, which takes
        // the write lock at once and keeps it until this transaction is disposed at the end of the
        // test.
        await using var held = writer.BeginTransaction(deferred: false);

        // Task.Run keeps a read that blocks synchronously off the test thread, and WaitAsync fails
        // the test with a TimeoutException if the read waits 10 seconds for the held lock.
        var queue = await Task.Run(() => store.ReadQueueAsync(owner)).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Empty(queue.Items);
    }

    [Fact]
    public async Task An_answered_question_is_queued_once_as_a_tool_return_and_a_hidden_plugin_draws_no_attention()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var session = await store.CreateSessionAsync(project.Id, "First", Model);
        var runId = Guid.NewGuid();
        // The question is raised for a run and tool call ("call-1") under the plugin id
        // "taldenix.questions", with no deadline.
        var asked = await store.AskHumanAsync(session.Id, runId, "call-1", "taldenix.questions",
            JsonDocument.Parse("""{"text":"Which one?"}""").RootElement, null, DateTimeOffset.UtcNow);
        Assert.Equal(ConversationCommandStatus.Accepted, asked.Status);
        // The set passed as the second argument lists plugins whose questions are not shown; with
        // it empty the open question draws attention.
        Assert.True((await store.ReadSessionAttentionAsync(session.Id, new HashSet<string>())).OpenQuestion);
        // Listing "taldenix.questions" in that set hides the same question, so no attention is
        // reported.
        Assert.False((await store.ReadSessionAttentionAsync(session.Id, new HashSet<string> { "taldenix.questions" })).OpenQuestion);

        var answer = new HumanQuestionOutcome(HumanQuestionState.Answered, JsonDocument.Parse("\"A\"").RootElement, "The user chose A.", "A");
        // Closing with an answered outcome queues the answer to the asking session.
        var closed = await store.CloseHumanQuestionAsync(asked.Question!.Id, "taldenix.questions", answer, runId, null, DateTimeOffset.UtcNow);
        Assert.Equal(ConversationCommandStatus.Accepted, closed.Value.Status);
        // The answer is queued as a ToolReturn, tying it back to the tool call that asked.
        Assert.Equal(InputOriginKind.ToolReturn, Assert.Single(closed.Queue.Items).Input.Origin.Kind);

        // Repeating the identical close reports AlreadyAccepted and queues nothing more; the queue
        // still holds the one item.
        var again = await store.CloseHumanQuestionAsync(asked.Question.Id, "taldenix.questions", answer, runId, null, DateTimeOffset.UtcNow);
        Assert.Equal(ConversationCommandStatus.AlreadyAccepted, again.Value.Status);
        Assert.Single(again.Queue.Items);
        Assert.False((await store.ReadSessionAttentionAsync(session.Id, new HashSet<string>())).OpenQuestion);
    }

    [Fact]
    public async Task An_open_question_without_a_deadline_leaves_the_deadline_of_a_timed_one()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var asking = new ConversationOwner((await store.CreateSessionAsync(project.Id, "First", Model)).Id);
        var asked = new ConversationOwner((await store.CreateSessionAsync(project.Id, "Second", Model)).Id);
        // The same request is sent twice from two different tool calls, and both are Accepted, so
        // the store keeps two open questions.
        var question = new ConversationMessageRequest(asked, ConversationMessageKind.Question, "Which one?");
        var now = DateTimeOffset.UtcNow;
        Assert.Equal(ConversationCommandStatus.Accepted, (await store.AcceptConversationMessageAsync("taldenix.conversation",
            new ConversationCommandSource(asking, Guid.NewGuid(), "call-1"), question, now, null)).Status);
        Assert.Equal(ConversationCommandStatus.Accepted, (await store.AcceptConversationMessageAsync("taldenix.conversation",
            new ConversationCommandSource(asking, Guid.NewGuid(), "call-2"), question, now, TimeSpan.FromMinutes(5))).Status);

        // The untimed question does not hide the timed one: the deadline read is now plus five
        // minutes. The null-conditional turns a missing deadline into null, so the assertion fails
        // rather than throwing.
        Assert.Equal(now.AddMinutes(5).UtcTicks, (await store.ReadConversationQuestionDeadlineAsync())?.UtcTicks);
    }

    [Fact]
    public async Task A_fork_at_a_checkpoint_starts_a_new_session_with_the_history_and_context_up_to_it()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var session = await store.CreateSessionAsync(project.Id, "First", Model);
        var owner = new ConversationOwner(session.Id);
        await store.AppendTurnAsync(owner, "user", "question", null, null, null, null);
        // A host-owned execution context is created for the session after its first turn.
        var context = await store.CreateExecutionContextAsync(owner, Host);
        // The commit passes the context's StoreVersion as the expected version; it returns the
        // checkpoint the fork below starts from.
        var committed = await store.CommitContextAsync(new ContextCommit(context.Id, context.StoreVersion, Host, Payload("context one")));
        // This turn comes after the checkpoint, so it belongs only to the source session's
        // history.
        await store.AppendTurnAsync(owner, "user", "later", null, null, null, null);

        // The fork is a new session in the same project that holds only the history and context up
        // to the checkpoint.
        var fork = await store.ForkAsync(session.Id, committed.Checkpoint!.Id, "Fork");
        Assert.NotEqual(session.Id, fork.Id);
        Assert.Equal(("Fork", project.Id), (fork.Title, fork.ProjectId));
        Assert.Equal(["question"], await TranscriptAsync(fork.Id));
        // Forking leaves the source session's history unchanged.
        Assert.Equal(["question", "later"], await TranscriptAsync(session.Id));
        Assert.Equal("context one", Text((await store.ReadCurrentContextAsync(new ConversationOwner(fork.Id))).Context.CurrentPortableContext));

        // A checkpoint of another conversation is not this session's to fork from.
        var other = await store.CreateSessionAsync(project.Id, "Other", Model);
        // ThrowsAnyAsync accepts any exception type, since only the refusal itself is checked.
        await Assert.ThrowsAnyAsync<Exception>(() => store.ForkAsync(other.Id, committed.Checkpoint.Id, "Wrong"));
    }

    [Fact]
    public async Task A_native_fork_adopts_its_own_provider_thread_and_is_refused_once_the_source_moved_on()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var session = await store.CreateSessionAsync(project.Id, "First", Model);
        var owner = new ConversationOwner(session.Id);
        // A provider-owned context that names its session and thread (s1 and t1) at the provider.
        var native = new ExecutionContextConfiguration(Model, LlmAgentOwnership.Provider, "s1", "t1");
        var context = await store.CreateExecutionContextAsync(owner, native);
        // 0 is passed as the expected selection revision for the session's first activation; the
        // returned revision is carried into the fork below.
        var selected = await store.ActivateContextAsync(owner, 0, context.Id, context.StoreVersion);
        // The commit records the native handle and returns a native checkpoint and a new store
        // version.
        var committed = await store.CommitContextAsync(new ContextCommit(context.Id, context.StoreVersion, native, NativeHandle: new("s1", "t1")));
        // The fork is tied to the checkpoint, the store version and the selection revision read
        // here, and it names its own thread t2.
        var fork = new NativeForkCommit(committed.NativeCheckpoint!.Id, committed.StoreVersion, selected.Revision,
            native with { LlmThreadId = "t2" }, new NativeContextHandle("s1", "t2"));

        // Sharing the source's thread would let both conversations write into one history.
        await Assert.ThrowsAsync<ArgumentException>(() => store.ForkAsync(session.Id, fork with { Configuration = native, Handle = new("s1", "t1") }, "Same"));
        // With its own thread the fork is accepted, and its current context carries t2.
        var forked = await store.ForkAsync(session.Id, fork, "Fork");
        Assert.Equal("t2", (await store.ReadCurrentContextAsync(new ConversationOwner(forked.Id))).Context.NativeHandle!.ThreadId);

        // A further commit on the source at its current store version moves that version on.
        await store.CommitContextAsync(new ContextCommit(context.Id, committed.StoreVersion, native, NativeHandle: new("s1", "t1")));
        // The fork still names the older store version, so it is now refused as a conflict.
        await Assert.ThrowsAsync<SessionStoreConcurrencyException>(() => store.ForkAsync(session.Id, fork, "Late"));
    }

    [Fact]
    public async Task A_compaction_proposal_stays_unresolved_until_accepted_and_then_replaces_the_context()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var owner = new ConversationOwner((await store.CreateSessionAsync(project.Id, "First", Model)).Id);
        var context = await store.CreateExecutionContextAsync(owner, Host);
        // Activation returns the selection revision that the proposal below expects to still hold.
        var selected = await store.ActivateContextAsync(owner, 0, context.Id, context.StoreVersion);

        // Prepares a replacement of the "long history" context by "summary"; the proposal keeps
        // the original commit and stays unresolved until it is accepted.
        var proposal = await store.PrepareContextReplacementAsync(
            new ContextCommit(context.Id, context.StoreVersion, Host, Payload("long history"), ExpectedSelectionRevision: selected.Revision),
            Payload("summary"));
        Assert.Equal(proposal.Id, Assert.Single(await store.ReadUnresolvedContextReplacementsAsync()).Id);
        Assert.Equal("long history", Text(proposal.Original.Context));

        // Accepting writes a checkpoint holding the summary, which becomes the current context and
        // resolves the proposal.
        var accepted = await store.AcceptContextReplacementAsync(proposal.Id, Payload("summary"));
        Assert.Equal("summary", Text(accepted.Checkpoint!.Context));
        Assert.Equal("summary", Text((await store.ReadCurrentContextAsync(owner)).Context.CurrentPortableContext));
        Assert.Empty(await store.ReadUnresolvedContextReplacementsAsync());
        // A repeated accept returns the stored outcome and writes no further checkpoint.
        Assert.Equal(accepted.Checkpoint.Id, (await store.AcceptContextReplacementAsync(proposal.Id, Payload("summary"))).Checkpoint!.Id);
    }

    [Fact]
    public async Task A_proposal_whose_context_is_no_longer_selected_is_refused()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var owner = new ConversationOwner((await store.CreateSessionAsync(project.Id, "First", Model)).Id);
        var context = await store.CreateExecutionContextAsync(owner, Host);
        var selected = await store.ActivateContextAsync(owner, 0, context.Id, context.StoreVersion);
        var proposal = await store.PrepareContextReplacementAsync(
            new ContextCommit(context.Id, context.StoreVersion, Host, Payload("long history"), ExpectedSelectionRevision: selected.Revision),
            Payload("summary"));
        // A second context is activated at the revision the proposal expects, which moves the
        // selection revision past it.
        var next = await store.CreateExecutionContextAsync(owner, Host);
        await store.ActivateContextAsync(owner, selected.Revision, next.Id, next.StoreVersion);

        // The proposal's context is no longer selected, so accepting it is refused as a conflict.
        await Assert.ThrowsAsync<SessionStoreConcurrencyException>(() => store.AcceptContextReplacementAsync(proposal.Id, Payload("summary")));
        // The refusal leaves the proposal unresolved instead of dropping it.
        Assert.Single(await store.ReadUnresolvedContextReplacementsAsync());
    }

    [Fact]
    public async Task A_worker_is_listed_under_its_session_and_its_completion_is_queued_there_once()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var session = await store.CreateSessionAsync(project.Id, "First", Model);
        // The worker is created for the session, with the session as the place its outcome is
        // delivered.
        var worker = await store.CreateWorkerAsync(new WorkerCreation(session.Id, "taldenix.workers", "Look into the parser", null, Model,
            new FileScopeSnapshot(home, PermissionMode.ReadWrite, [new FileRoot(home, true)]), new ExecutionPolicy(PermissionMode.ReadWrite, default, false, []),
            OutcomeDelivery: WorkerOutcomeDelivery.OriginatingSession));
        Assert.Equal(("Look into the parser", ConversationKind.Worker), (worker.Title, worker.Kind));
        // Querying by originating session finds exactly this worker.
        Assert.Equal(worker.Id, Assert.Single(await store.ListWorkersAsync(new BackgroundWorkerQuery(OriginatingSessionId: session.Id))).Id);
        // Forking a worker conversation is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.ForkAsync(worker.Id, Guid.NewGuid(), "Fork"));

        // Work that never started cannot complete successfully.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.CompleteWorkerAsync(
            new WorkerCompletion(worker.Id, worker.Revision, InputRunOutcome.Completed, "found it")));
        // Each step takes the worker's current revision and returns a new one, so workspace entry,
        // workspace finish and active time must run in this order before completion.
        var entered = await store.BeginWorkerWorkspaceAsync(worker.Id, worker.Revision);
        await store.FinishWorkerWorkspaceAsync(worker.Id, entered.Revision, new WorkerWorkspaceAcquisition(true, home, false));
        var started = await store.RecordWorkerActiveTimeAsync(worker.Id, 1, DateTimeOffset.UtcNow, TimeSpan.FromSeconds(3));
        // The completion carries the revision returned by the active-time step.
        var completion = new WorkerCompletion(worker.Id, started.Revision, InputRunOutcome.Completed, "found it");
        var completed = await store.CompleteWorkerAsync(completion);
        // The completion is delivered to the originating session, not to the worker.
        Assert.Equal(session.Id, completed.Owner.Id);
        var delivered = Assert.Single(completed.Queue.Items).Input;
        // The delivered prompt carries the worker's response as its text and names the worker as
        // its origin.
        Assert.Equal(("found it", InputOriginKind.Worker, worker.Id), (delivered.Input.Text, delivered.Origin.Kind, delivered.Origin.WorkerId));

        // The same completion again changes nothing; a different one conflicts.
        Assert.Single((await store.CompleteWorkerAsync(completion)).Queue.Items);
        // The same worker and revision with a different response is refused as a conflict.
        await Assert.ThrowsAsync<SessionStoreConcurrencyException>(() => store.CompleteWorkerAsync(completion with { Response = "other" }));
    }

    [Fact]
    public async Task An_exported_store_imports_into_a_new_one_and_the_same_data_is_kept_as_it_is()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var session = await store.CreateSessionAsync(project.Id, "Exported", Model);
        await store.AppendTurnAsync(new ConversationOwner(session.Id), "user", "question", null, null, null, null);
        // The SessionDataStore is the export and import side of the same store the tests write
        // through.
        var source = provider.GetRequiredService<SessionDataStore>();
        using var archive = new MemoryStream();
        // The export writes the archive into the stream and returns the state the handoff carries
        // to the importer.
        var state = await source.ExportAsync(archive);
        // Each call to the opener returns a new stream over a copy of the archive bytes, so every
        // open reads it from the start.
        var handoff = new CoreDataHandoff(Guid.NewGuid(), source.Format, source.FormatVersion, state, false,
            _ => ValueTask.FromResult<Stream>(new MemoryStream(archive.ToArray())));

        // As the core's activation does: the new store imports before it opens.
        await using (var target = Compose(Path.Combine(home, "target")))
        {
            // The target is empty, so the import reports Imported.
            Assert.Equal(CoreDataImportResult.Imported, await target.GetRequiredService<SessionDataStore>().ImportAsync(handoff));
            // The target is opened only after the import has run.
            await target.GetRequiredService<SessionDatabase>().OpenAsync(CancellationToken.None);
            var imported = target.GetRequiredService<ISessionStore>();
            Assert.Equal("Exported", (await imported.ReadSessionAsync(session.Id))!.Title);
            var turns = await imported.ReadTranscriptAsync(new ConversationOwner(session.Id), new TranscriptPage(null, 10), null);
            Assert.Equal("question", Assert.Single(turns.Entries).Text);
        }
        // Releases the target's pooled connections now that its provider is disposed, before the
        // source is used again.
        SqliteConnection.ClearAllPools();

        // Handed back to the store it came from, at the revision it holds, nothing is replaced.
        Assert.Equal(CoreDataImportResult.Kept, await source.ImportAsync(handoff with { Returning = true }));
    }

    [Fact]
    public async Task An_import_with_a_broken_reference_is_refused_and_leaves_no_data()
    {
        // A session whose project the export does not hold.
        var orphan = new SessionRow
        {
            Id = Guid.NewGuid(), ProjectId = Guid.NewGuid(), Title = "Orphan", Created = DateTimeOffset.UnixEpoch,
            Updated = DateTimeOffset.UnixEpoch, Model = Model,
        };
        using var archive = new MemoryStream();
        // The state names a location other than the target's.
        var source = new CoreDataStoreState(Path.Combine(home, "elsewhere"), "");
        // Writes the archive directly: the row callback yields the orphan session for SessionRow
        // and no rows for every other type, so no project is exported.
        await SessionExportFormat.WriteAsync(archive, source, DateTimeOffset.UnixEpoch,
            (type, _) => Only(type == typeof(SessionRow) ? orphan : null), new InferencePayloadCodec());

        await using var target = Compose(Path.Combine(home, "target"));
        var data = target.GetRequiredService<SessionDataStore>();
        // The import refuses with InvalidDataException before the target database is opened.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => data.ImportAsync(new CoreDataHandoff(Guid.NewGuid(), data.Format,
            data.FormatVersion, source, false, _ => ValueTask.FromResult<Stream>(new MemoryStream(archive.ToArray())))).AsTask());
        Assert.Contains("broken references", refused.Message);
        // Opening the target after the refusal shows that no part of the import was left behind:
        // the orphan session is not there.
        await target.GetRequiredService<SessionDatabase>().OpenAsync(CancellationToken.None);
        Assert.Null(await target.GetRequiredService<ISessionStore>().ReadSessionAsync(orphan.Id));
    }

    /// <summary>
    /// Turns one optional row into an async sequence of zero or one item, the shape the export
    /// writer's row callback returns.
    /// </summary>
    private static async IAsyncEnumerable<object> Only(object? row)
    {
        await Task.CompletedTask;
        if (row is not null) yield return row;
    }
}
