/*
 * Two Harnesses talk to each other over a RelayStandIn relay in these tests. Pair.StartAsync
 * connects a lab peer and a desk peer. On the lab it starts a RemoteDestination whose integrations
 * come from RemoteIntegrations.LoadAsync, which resolves each parent plugin's export by id in the
 * dictionary the test passes in. Most tests run a remote tool against the desk link through
 * Pair.RunAsync and read its JSON through Json. RemoteFake proxies record what reaches the lab's
 * contracts so the tests can assert on it. The update and timeout tests build their own peers and
 * links without a Pair.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Common.UI.Code;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Plugins.Remote;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.BuildTool.Contracts;
using Taldenix.Encryption.Relay;
using Taldenix.FileViewer.Contracts;
using Taldenix.Git.Contracts;
using Taldenix.Mcp.Contracts;
using Taldenix.Memory.Contracts;
using Taldenix.OAuthBroker.Client;
using Taldenix.Persist;
using Taldenix.RemoteRelay.StandIn;
using Taldenix.Search.Contracts;
using Xunit;

namespace Taldenix.Tests.Remote;

/// <summary>
/// The remote tools of one Harness ("desk") answered by another ("lab") through the relay stand-in:
/// the lab runs the plugin's RemoteDestination with the integrations RemoteIntegrations loads, and
/// the parent plugins' exports (not in the build) are fakes.
/// </summary>
public sealed class RemoteJobsTests
{
    /// <summary>
    /// Static, so the snapshots from Pair.Sessions and the ids the tests send from the desk are the
    /// same values. A request naming Session or Project therefore matches the lab's one session and
    /// project.
    /// </summary>
    private static readonly Guid Project = Guid.NewGuid();
    private static readonly Guid Session = Guid.NewGuid();

    [Fact]
    public async Task DestinationsListTheOtherHarnessWithItsProjectsAndSessions()
    {
        // An empty export map gives the lab no integrations, so the listing comes only from
        // Sessions(null): one project, "Garden", holding one session, "Weeding".
        await using var pair = await Pair.StartAsync(new());
        var result = await pair.RunAsync(new RemoteDestinationsTool(pair.Desk), new { });
        // Assert.Single requires exactly one destination, and it must be the peer that announced
        // itself as "lab".
        var lab = Assert.Single(Json(result).EnumerateArray());
        Assert.Equal("lab", lab.GetProperty("name").GetString());
        var project = Assert.Single(lab.GetProperty("projects").EnumerateArray());
        Assert.Equal("Garden", project.GetProperty("name").GetString());
        Assert.Equal("Weeding", Assert.Single(project.GetProperty("sessions").EnumerateArray()).GetProperty("title").GetString());
    }

    [Fact]
    public async Task FilesAreListedAndALinkedFileIsReadThroughTheFileViewer()
    {
        var folder = Directory.CreateTempSubdirectory();
        var linked = Path.Combine(folder.FullName, "notes.txt");
        await File.WriteAllTextAsync(linked, "ferns and moss");
        // Captures the first argument the lab's file viewer receives, so the test can check which
        // owner kind and id the desk's input was turned into.
        HostScopeTarget? listed = null;
        // ListAsync echoes the requested folder and returns one entry pointing at the linked file,
        // sized 14, the length of "ferns and moss". DecodeTextAsync reads the given stream to its
        // end.
        var reads = RemoteFake.Of<IRemoteFileReads>(
            ("ListAsync", args => { listed = (HostScopeTarget)args[0]!; return Task.FromResult(new Taldenix.FileViewer.Contracts.RemoteFileListing(
                (string)args[1]!, null, [new Taldenix.FileViewer.Contracts.RemoteFileEntry("notes.txt", linked, false, 14)], 0, null)); }),
            ("DecodeTextAsync", args => Task.FromResult(new TextContent(new StreamReader((Stream)args[0]!).ReadToEnd()))));
        // Passing the linked path makes Sessions write a transcript note that names notes.txt
        // through SourceFilesNote.Append. The test expects that file to be readable and a path
        // absent from the note to be refused.
        await using var pair = await Pair.StartAsync(new() { ["taldenix.fileviewer"] = reads }, linked);

        // No ownerKind is given here, and the assertion below shows the lab then treats ownerId as
        // a session.
        var list = await pair.RunAsync(new RemoteFilesListTool(pair.Desk), new { destination = "lab", ownerId = Session, folder = folder.FullName });
        Assert.Equal(new HostScopeTarget(HostScopeKind.Session, Session), listed);
        Assert.Equal("notes.txt", Assert.Single(Json(list).GetProperty("entries").EnumerateArray()).GetProperty("name").GetString());

        // The lab opens the file through the scope from Pair.StartAsync, whose OpenReadAsync opens
        // the real file on disk. DecodeTextAsync then turns that stream into the text asserted
        // below.
        var read = await pair.RunAsync(new RemoteFileReadTool(pair.Desk), new { destination = "lab", sessionId = Session, path = linked });
        Assert.Equal("ferns and moss", Json(read).GetProperty("text").GetString());
        // /etc/hostname is not named in the session's transcript note, so this read must fail even
        // though the scope itself would open any path.
        var refused = await pair.RunAsync(new RemoteFileReadTool(pair.Desk), new { destination = "lab", sessionId = Session, path = "/etc/hostname" });
        Assert.True(refused.Failed);
    }

    /// <summary>With no folder, a project's own folder is listed through the file viewer package's reads over the host's file scope.</summary>
    [Fact]
    public async Task AProjectsOwnFolderIsListedWhenNoFolderIsGiven()
    {
        // Path rules are installed before the physical scope is built, because that scope resolves
        // paths under them.
        PathRules.Use(Taldenix.Agent.Sdk.Platform.SdkPlatform.CreatePathRules());
        var folder = Directory.CreateTempSubdirectory().FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "notes.txt"), "ferns");
        // A physical scope over the temp folder as a writable root in Workspace mode, with a
        // read-only command sandbox policy.
        var scope = new PhysicalFileScopeFactory(Serilog.Log.Logger, new LinuxFileMetadata(), null!).Create(
            () => new FileScopeSnapshot(folder, PermissionMode.Workspace, [new FileRoot(folder, true)]),
            _ => Task.FromResult(new ExecutionPolicy(PermissionMode.Workspace, CommandSandboxLevel.ReadOnly, false, [])));
        // Loads the file viewer package's own assembly from the bundled plugins folder, so the
        // reads under test are the package's real RemoteFileReads and not a proxy.
        var viewer = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "plugins", "taldenix.fileviewer-1.0.0.0", "Taldenix.Agent.Plugins.FileViewer.dll"));
        // RemoteFileReads is built by reflection with an IFileAccess whose ForProjectAsync hands
        // back the physical scope. Project-owned listings therefore reach the real folder.
        var reads = Activator.CreateInstance(viewer.GetType("Taldenix.Agent.Plugins.FileViewer.RemoteFileReads")!,
            RemoteFake.Of<IFileAccess>(("ForProjectAsync", _ => Task.FromResult<IFileScope?>(scope))))!;
        await using var pair = await Pair.StartAsync(new() { ["taldenix.fileviewer"] = reads });

        // ownerKind "project" with no folder should list the project's own folder, which gives the
        // single notes.txt written above.
        var list = await pair.RunAsync(new RemoteFilesListTool(pair.Desk), new { destination = "lab", ownerKind = "project", ownerId = Project });
        Assert.Equal("notes.txt", Assert.Single(Json(list).GetProperty("entries").EnumerateArray()).GetProperty("name").GetString());
    }

    [Fact]
    public async Task BuildsAreOfferedAndStartedThroughTheBuildTool()
    {
        // Receives the BuildStart that the lab passes to IBuildRuns.StartAsync as its second
        // argument.
        BuildStart? started = null;
        var run = Guid.NewGuid();
        // ListActionsAsync offers one profile, "Release". StartAsync records its request and
        // returns the run id the desk must get back.
        var runs = RemoteFake.Of<IBuildRuns>(
            ("ListActionsAsync", _ => Task.FromResult(new BuildActionList("/src", [], ["Release"], null, []))),
            ("StartAsync", args => { started = (BuildStart)args[1]!; return Task.FromResult(run); }));
        await using var pair = await Pair.StartAsync(new() { ["taldenix.build-tool"] = runs });

        var actions = await pair.RunAsync(new RemoteBuildActionsTool(pair.Desk), new { destination = "lab", sessionId = Session });
        Assert.Equal("Release", Assert.Single(Json(actions).GetProperty("profiles").EnumerateArray()).GetString());
        // The input names no timeout. The assertion below shows a 600000 ms TimeoutMs still
        // reaches the build tool.
        var start = await pair.RunAsync(new RemoteBuildStartTool(pair.Desk), new { destination = "lab", sessionId = Session, kind = "build", target = "app.sln", noBuild = true });
        Assert.False(start.Failed);
        Assert.Equal(run, Json(start).GetProperty("runId").GetGuid());
        Assert.Equal(("build", "app.sln", true, 600000), (started!.Kind, started.Target, started.NoBuild, started.TimeoutMs));
    }

    [Fact]
    public async Task BuildRunsAreListedReadAndCancelledThroughTheBuildTool()
    {
        var run = Guid.NewGuid();
        // Records each call as a (label, owner) pair in arrival order. The final assertion checks
        // both which calls arrived and the owner each one carried.
        List<(string, ConversationOwner)> asked = [];
        // ReadAsync labels its entry with its third argument. The assertion below expects
        // "summary" there, so that is the view the desk's read tool asks for.
        var runs = RemoteFake.Of<IBuildRuns>(
            ("ListRunsAsync", args => { asked.Add(("list", (ConversationOwner)args[0]!)); return Task.FromResult(new BuildRunList(
                [new BuildRunView(run, (ConversationOwner)args[0]!, "app.sln", "running", DateTimeOffset.UtcNow, null)], 0, null)); }),
            ("ReadAsync", args => { asked.Add(((string)args[2]!, (ConversationOwner)args[0]!)); return Task.FromResult(new BuildRunPage(
                (string)args[2]!, JsonSerializer.SerializeToElement(new { passed = 3 }), [], null)); }),
            ("CancelAsync", args => { asked.Add(("cancel", (ConversationOwner)args[0]!)); return Task.FromResult(new BuildCancelView(true, "cancelled", false)); }));
        await using var pair = await Pair.StartAsync(new() { ["taldenix.build-tool"] = runs });

        // Listing uses sessionId, while read and cancel below use remoteOwnerId. All three must
        // arrive as ConversationOwner(Session).
        var listed = await pair.RunAsync(new RemoteBuildRunsTool(pair.Desk), new { destination = "lab", sessionId = Session });
        Assert.Equal(run, Assert.Single(Json(listed).GetProperty("runs").EnumerateArray()).GetProperty("runId").GetGuid());
        var read = await pair.RunAsync(new RemoteBuildReadTool(pair.Desk), new { destination = "lab", remoteOwnerId = Session, runId = run });
        // The frame is the JSON element ReadAsync serialized, { passed = 3 }, passed through to
        // the desk unchanged.
        Assert.Equal(3, Json(read).GetProperty("frame").GetProperty("passed").GetInt32());
        var cancelled = await pair.RunAsync(new RemoteBuildCancelTool(pair.Desk), new { destination = "lab", remoteOwnerId = Session, runId = run });
        Assert.Equal("cancelled", Json(cancelled).GetProperty("terminalState").GetString());
        // The order must be list, then summary, then cancel, matching the three tool runs above
        // one for one.
        Assert.Equal([("list", new(Session)), ("summary", new(Session)), ("cancel", new ConversationOwner(Session))], asked);
    }

    [Fact]
    public async Task McpServersAreReadThroughTheMcpClient()
    {
        // A user-scope server row keyed "user:files" with 3 tools in the "running" state. Only its
        // name and tool count are checked below.
        var row = new McpServerRowView("user:files", "files", "user", "mcp.json", "User", null, null, "stdio", 3, "running", null, false, false, false, null, false, null);
        var servers = RemoteFake.Of<IMcpServersAdministration>(
            ("ReadAsync", _ => Task.FromResult(new McpServersPage([row], [], false))));
        await using var pair = await Pair.StartAsync(new() { ["taldenix.mcp"] = servers });

        // The read action is answered by IMcpServersAdministration.ReadAsync, and its rows come
        // back to the desk as "rows".
        var read = await pair.RunAsync(new RemoteMcpTool(pair.Desk, null!), new { destination = "lab", action = "read" });
        var shown = Assert.Single(Json(read).GetProperty("rows").EnumerateArray());
        Assert.Equal(("files", 3), (shown.GetProperty("name").GetString(), shown.GetProperty("toolCount").GetInt32()));
        // No "taldenix.memory" export is given in this pair, so the lab has no memory integration.
        // The expected error names the missing Memory.
        var absent = await pair.RunAsync(new RemoteMemorySourcesTool(pair.Desk), new { destination = "lab", action = "list" });
        Assert.True(absent.Failed);
        Assert.Contains("has no Memory", Text(absent));
    }

    /// <summary>A server added on the lab answers with its control key; an action the lab's MCP refuses is a tool error.</summary>
    [Fact]
    public async Task AnMcpServerIsAddedAndARefusedActionFails()
    {
        (Guid?, string, string)? added = null;
        // AddAsync records the project id (first argument), the server name (second) and the
        // "command" of the JSON entry (third), then returns the control key "user:files".
        var servers = RemoteFake.Of<IMcpServersAdministration>(
            ("AddAsync", args => { added = ((Guid?)args[0], (string)args[1]!, ((JsonElement)args[2]!).GetProperty("command").GetString()!);
                return Task.FromResult(new McpEdit(true, "Added.", "user:files")); }),
            ("SetEnabledAsync", _ => Task.FromResult(new CommandResult(false, "files is managed by policy."))));
        await using var pair = await Pair.StartAsync(new() { ["taldenix.mcp"] = servers });

        // serverEntry is serialized as JSON, so the lab sees { "command": "mcp-files" } as the
        // third argument of AddAsync.
        var add = await pair.RunAsync(new RemoteMcpTool(pair.Desk, null!), new { destination = "lab", action = "add", projectId = Project, serverName = "files", serverEntry = new { command = "mcp-files" } });
        Assert.Equal("user:files", Json(add).GetProperty("controlKey").GetString());
        Assert.Equal((Project, "files", "mcp-files"), added);
        var enable = await pair.RunAsync(new RemoteMcpTool(pair.Desk, null!), new { destination = "lab", action = "enable", serverKey = "user:files", projectId = Project, serverEnabled = false });
        Assert.True(enable.Failed);
        Assert.Equal("files is managed by policy.", Text(enable));
    }

    [Fact]
    public async Task MemorySourcesAreListedThroughMemory()
    {
        // A source registered at /docs that excludes the "bin" folder and ".log" files. Only its
        // name and snapshot revision are checked.
        var registration = new SourceRegistration(Guid.NewGuid(), "Docs", default, "/docs", null, new SourceExclusions(["bin"], [".log"]), false);
        // The source's snapshot carries revision 7, which the lab reports back as "revision".
        var memory = RemoteFake.Of<IMemorySourcesAdministration>(
            ("ListAsync", _ => Task.FromResult<IReadOnlyList<MemorySourceView>>(
                [new MemorySourceView(new SourceSnapshot(registration, 7, default, null, [], []), ["text"])])));
        await using var pair = await Pair.StartAsync(new() { ["taldenix.memory"] = memory });

        var listed = await pair.RunAsync(new RemoteMemorySourcesTool(pair.Desk), new { destination = "lab", action = "list" });
        var source = Assert.Single(Json(listed).GetProperty("sources").EnumerateArray());
        Assert.Equal(("Docs", 7L), (source.GetProperty("name").GetString(), source.GetProperty("revision").GetInt64()));
    }

    /// <summary>Adding a source drafts one on the lab and saves the draft; a save the lab refuses removes the draft again.</summary>
    [Fact]
    public async Task ASourceAddedWhoseSaveIsRefusedLeavesNoDraft()
    {
        // The draft starts at revision 1, so the save must expect revision 1 and the removal must
        // name revision 1.
        var draft = new SourceRevision(Guid.NewGuid(), 1);
        MemorySourceEdit? saved = null;
        SourceRemoval? removed = null;
        // Add is a three-step flow: AddDraftAsync creates the draft, SaveAsync fills it in, and
        // when the save throws, RemoveAsync deletes the draft. Each step records what it received.
        var memory = RemoteFake.Of<IMemorySourcesAdministration>(
            ("AddDraftAsync", _ => Task.FromResult(draft)),
            ("SaveAsync", args => { saved = (MemorySourceEdit)args[0]!; return Task.FromException<SourceRevision>(new InvalidOperationException("The folder is gone.")); }),
            ("RemoveAsync", args => { removed = (SourceRemoval)args[0]!; return Task.CompletedTask; }));
        await using var pair = await Pair.StartAsync(new() { ["taldenix.memory"] = memory });

        // The name is given with surrounding spaces. The assertion on the saved edit shows it
        // arrives trimmed to "Notes".
        var added = await pair.RunAsync(new RemoteMemorySourcesTool(pair.Desk), new { destination = "lab", action = "add", sourceName = " Notes ", rootPath = "/gone" });
        Assert.True(added.Failed);
        // The lab's error text prefixes the exception message from SaveAsync.
        Assert.Equal("The source was not added: The folder is gone.", Text(added));
        Assert.Equal((draft.SourceId, 1L, "Notes", "/gone"), (saved!.SourceId, saved.ExpectedRevision, saved.Name, saved.RootPath));
        Assert.Equal(new SourceRemoval(draft.SourceId, 1), removed);
        // Besides the error text, the structured result reports that the draft was cleaned up.
        Assert.Equal("removed", added.StructuredContent!.Value.GetProperty("cleanup").GetString());
    }

    [Fact]
    public async Task AFileIsComparedWithItsLastCommitThroughGit()
    {
        FileVersion? baseline = null;
        var hunk = new DiffHunk(1, 1, 1, 1, [new DiffLine(DiffLineKind.Remove, "old", default, 1, null), new DiffLine(DiffLineKind.Add, "new", default, null, 1)]);
        // CompareAsync records its fourth argument, the baseline version the lab parsed from the
        // request.
        var git = RemoteFake.Of<IRemoteGitFileReads>(
            ("CompareAsync", args => { baseline = (FileVersion)args[3]!; return Task.FromResult(new Taldenix.Git.Contracts.RemoteFileComparison("HEAD", "working tree", false, false, [hunk])); }));
        await using var pair = await Pair.StartAsync(new() { ["taldenix.git"] = git });

        var transfer = Guid.NewGuid();
        // Goes below the tool layer. ReadTransferAsync sends "file.compare" to client
        // "harness-lab" through the desk link and gathers the reply that carries the given
        // transfer id.
        var comparison = await RemoteDownload.ReadTransferAsync<Taldenix.Agent.Remote.RemoteFileComparison>(
            (type, body, token) => pair.Desk.RequestAsync("harness-lab", type, body, token), "file.compare",
            new RemoteFileCompare(new RemoteOwner("session", Session), "a.cs", "worktree", "commit:HEAD", transfer), transfer, CancellationToken.None);
        // The request's "commit:HEAD" reaches git split into kind "commit" and reference "HEAD".
        Assert.Equal(new FileVersion("commit", "HEAD"), baseline);
        Assert.Equal(("HEAD", "working tree"), (comparison.BeforeLabel, comparison.AfterLabel));
        Assert.Equal(2, Assert.Single(comparison.Hunks).Lines.Count);
    }

    /// <summary>
    /// remote_task_start queues the prompt in a new session on the lab; a session view that does not
    /// show the prompt yet, as the published view right after the send, ends nothing; the session's
    /// question reaches the desk and remote_task_answer answers it there; the session's reply ends
    /// the task, which remote_task_read shows and the asking session is told of.
    /// </summary>
    [Fact]
    public async Task ATaskOnTheOtherHarnessAsksIsAnsweredAndReportsItsReply()
    {
        var logger = NullLogger.Instance;
        var queued = Guid.NewGuid();
        // The new session's queue snapshot starts at (false, 1, []). The test later changes that
        // count to mark the session's reply.
        var created = new SessionSnapshot(Session, Project, "Task", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, false,
            null!, [], null!, false, false, new SessionQueueSnapshot(false, 1, []), null!, null!, null!);
        // GetSessionAsync returns whatever this variable holds when it is called, so reassigning
        // it changes what the lab sees next.
        var current = created;
        // An earlier user entry at sequence 3. ReadTranscriptAsync returns entries newest first,
        // so the reply added later at sequence 5 comes first.
        List<TranscriptEntry> transcript = [new(Guid.NewGuid(), 3, "user", "earlier", null!, [])];
        // Holds the roster callback the lab registers through SubscribeSessionsAsync. The test
        // invokes it to announce session changes.
        Func<SessionChanged, CancellationToken, ValueTask>? changed = null;
        // Every watcher the lab's code registers on its prompt queue. The test calls each one to
        // show a new question.
        List<Func<ImmutableArray<QueuedPrompt>, CancellationToken, ValueTask>> watchers = [];
        string? sent = null;
        PromptReply? reply = null;
        var labSessions = RemoteFake.Of<ISessionManager>(
            ("CreateSessionAsync", _ => Task.FromResult(created)),
            ("GetSessionAsync", _ => Task.FromResult<SessionSnapshot?>(current)),
            ("ReadTranscriptAsync", _ => Task.FromResult(new TranscriptResult([.. transcript.OrderByDescending(entry => entry.Sequence)], null))),
            ("SubscribeSessionsAsync", args => { changed = (Func<SessionChanged, CancellationToken, ValueTask>)args[0]!; return ValueTask.FromResult<IPluginRegistration>(null!); }),
            ("ListProjectsAsync", _ => Task.FromResult<IReadOnlyList<ProjectSnapshot>>([])));
        var labPrompts = RemoteFake.Of<IPromptQueue>(
            ("ListAsync", _ => Task.FromResult(ImmutableArray<QueuedPrompt>.Empty)),
            ("SubscribeAsync", args => { watchers.Add((Func<ImmutableArray<QueuedPrompt>, CancellationToken, ValueTask>)args[0]!); return ValueTask.FromResult<IAsyncDisposable>(null!); }),
            ("AnswerAsync", args => { reply = (PromptReply)args[1]!; return Task.FromResult(true); }));
        // Takes the prompt text (second argument) that the lab sends into the new session, and
        // returns the queued id.
        var sends = RemoteFake.Of<IPersonSends>(("SendAsync", args => { sent = (string)args[1]!; return Task.FromResult(queued); }));
        List<string> told = [];
        // The desk's session manager only records what is enqueued for the asking session, which
        // is how the completion notice is observed.
        var deskSessions = RemoteFake.Of<ISessionManager>(
            ("EnqueuePromptAsync", args => { told.Add(((PromptInput)args[1]!).Text); return Task.FromResult(Guid.NewGuid()); }));
        // SetOwned returns a proxy for IAsyncDisposable, whose DisposeAsync completes with a
        // default ValueTask.
        var deskPrompts = RemoteFake.Of<IPromptQueue>(
            ("ListAsync", _ => Task.FromResult(ImmutableArray<QueuedPrompt>.Empty)),
            ("SetOwned", _ => RemoteFake.Of<IAsyncDisposable>()));
        // The lab's session manager and prompt queue are given to the Pair, so its
        // RemoteDestination and the lab's RemoteTasks share them.
        await using var pair = await Pair.StartAsync(new(), null, labSessions, labPrompts);
        // The lab side uses the send contract and the Pair's lab files. Its task records are kept
        // in a temp folder of their own.
        var lab = new RemoteTasks(labSessions, sends, labPrompts, pair.LabFiles, new RemoteTaskStore(new OsUserPersist(Directory.CreateTempSubdirectory().FullName)),
            pair.Lab, new RemoteMirror(labPrompts, pair.Lab, null!, TimeProvider.System, logger), "lab", logger);
        // The desk only originates the task, so its RemoteTasks gets no send contract and no file
        // service.
        var desk = new RemoteTasks(deskSessions, null!, deskPrompts, null!, new RemoteTaskStore(new OsUserPersist(Directory.CreateTempSubdirectory().FullName)),
            pair.Desk, new RemoteMirror(deskPrompts, pair.Desk, null!, TimeProvider.System, logger), "desk", logger);
        // Owned tasks are added after the Pair's own items, so the reverse disposal in
        // DisposeAsync stops them before the destination and relay.
        pair.Own(lab);
        pair.Own(desk);
        await lab.StartAsync(CancellationToken.None);
        await desk.StartAsync(CancellationToken.None);

        var started = Json(await pair.RunAsync(new RemoteTaskStartTool(pair.Desk, desk, null!, null!), new { destination = "lab", projectId = Project, taskPrompt = "water the ferns" }));
        var task = started.GetProperty("remoteTaskId").GetGuid();
        Assert.Equal((Session, "water the ferns"), (started.GetProperty("sessionId").GetGuid(), sent));
        // Announces the created snapshot, whose queue is unchanged. Per the test's summary this
        // must not end the task, and the reply check later depends on that.
        await changed!(new SessionChanged(RosterChangeKind.Updated, created), CancellationToken.None);

        // A question owned by Session. Per the summary it is mirrored to the desk, which delivers
        // it as the task's first delivered item.
        var question = new QueuedPrompt(Guid.NewGuid(), "taldenix.agent", "Agent",
            new AskPrompt("Ferns", "Which ferns?", [new PromptQuestion("Which?", ["all", "some"])]) { SessionId = Session }, DateTimeOffset.UtcNow);
        foreach (var watcher in watchers) await watcher([question], CancellationToken.None);
        // Delivery happens over the relay, so the test polls until the desk's record shows exactly
        // one delivered prompt.
        await RemotePeerTests.Eventually(() => desk.ReadAsync(task).Result?.Delivered.Count == 1);
        // One answer choosing "all". The lab's AnswerAsync must receive it as an AskReply with
        // that single choice.
        var answered = await pair.RunAsync(new RemoteTaskAnswerTool(desk), new { remoteTaskId = task, promptId = question.Id, answers = new[] { new { chosen = new[] { "all" } } } });
        Assert.Equal("answered", Json(answered).GetProperty("result").GetString());
        Assert.Equal("all", Assert.Single(Assert.Single(Assert.IsType<AskReply>(reply).Answers).Choices));

        // The assistant's reply at sequence 5 is newer than every other entry, so it is the one
        // the lab reads.
        transcript.Add(new(Guid.NewGuid(), 5, "assistant", "All ferns are watered.", null!, []));
        // The queue count moves from 1 to 3, and this announced change is what ends the task as
        // completed.
        current = created with { Queue = new SessionQueueSnapshot(false, 3, []) };
        await changed!(new SessionChanged(RosterChangeKind.Updated, current), CancellationToken.None);
        await RemotePeerTests.Eventually(() => desk.ReadAsync(task).Result?.State == "completed");
        var read = Json(await pair.RunAsync(new RemoteTaskReadTool(desk), new { remoteTaskId = task }));
        Assert.Equal("All ferns are watered.", read.GetProperty("events").EnumerateArray().Last().GetProperty("text").GetString());
        // The asking session is told through a prompt whose text ends with the completion notice
        // and the reply.
        Assert.Contains(told, text => text.EndsWith("completed. All ferns are watered.", StringComparison.Ordinal));
    }

    /// <summary>A task record that no longer parses is skipped, and the other tasks still load.</summary>
    [Fact]
    public async Task AnUnreadableTaskRecordIsSkippedWhenTasksLoad()
    {
        var persist = new OsUserPersist(Directory.CreateTempSubdirectory().FullName);
        var store = new RemoteTaskStore(persist);
        // A record holding only "{" is written straight into the store's folder, so it cannot
        // parse.
        await persist.SaveStringAsync(RemoteTaskStore.StoreName, "broken.json", "{", CancellationToken.None);
        var kept = new RemoteTaskRecord { TaskId = Guid.NewGuid(), Role = "origin", PeerClientId = "lab", PeerName = "lab", ProjectId = Project, State = "running" };
        await store.SaveAsync(kept, CancellationToken.None);
        // Loading skips the broken record and returns only the one saved through the store.
        Assert.Equal(kept.TaskId, Assert.Single(await store.LoadAllAsync(CancellationToken.None)).TaskId);
    }

    /// <summary>An update the host has already finished when its status is read right after the queue is still reported, and its session archived.</summary>
    [Fact]
    public async Task AnUpdateTheHostFinishesAtOnceIsReportedAndItsSessionArchived()
    {
        await using var relay = RelayStandIn.Start();
        var cipher = new EcdhP256RelayCipher();
        // The desk peer only has to be connected. The link is attached to the lab peer alone,
        // since the lab handles the update.
        await using var labPeer = await RemotePeerTests.ConnectAsync(relay, cipher, "account", "harness-lab", RelayClientKinds.Harness, "lab");
        await using var deskPeer = await RemotePeerTests.ConnectAsync(relay, cipher, "account", "harness-desk", RelayClientKinds.Harness, "desk");
        var link = new RemoteLink(NullLogger.Instance);
        link.Attach(labPeer.Peer);
        await RemotePeerTests.Eventually(() => link.Find("harness-desk") is not null);
        var session = new SessionSnapshot(Session, Project, "Remote update", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, false,
            null!, [], null!, false, false, null!, null!, null!, null!);
        // RunContinuationsAsynchronously keeps the test's continuation from running inline inside
        // the ArchiveSessionAsync call.
        var archived = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sessions = RemoteFake.Of<ISessionManager>(
            ("GetProjectAsync", _ => Task.FromResult(new ProjectSnapshot(Project, "Garden", "/garden", [], "", null!, PermissionMode.Workspace, false, 1))),
            ("CreateSessionAsync", _ => Task.FromResult(session)),
            ("GetSessionAsync", _ => Task.FromResult<SessionSnapshot?>(session)),
            ("ArchiveSessionAsync", args => { archived.TrySetResult((Guid)args[0]!); return Task.CompletedTask; }));
        // DispatchProxy sees property getters as "get_" methods, so the install action name is
        // answered under that name.
        var administration = RemoteFake.Of<IHostAdministration>(
            ("get_HostInstallActionName", _ => "install"),
            ("QueueRemoteHostInstallAsync", _ => Task.FromResult(new HostUpgradeReceipt(Guid.NewGuid(), "queued", "", "2", "2"))),
            ("ReadHostInstallAsync", _ => Task.FromResult(new HostInstallStatus("2", "2", "Linux", new HostInstallOutcome("u1", "updated", "2", null, "/log")))));
        var builds = RemoteFake.Of<IHostBuilds>(("BuildAsync", _ => Task.FromResult(new HostBuildResult(true, "/bundle", "/log", null!))));
        var persist = new OsUserPersist(Directory.CreateTempSubdirectory().FullName);
        await using var updates = new RemoteHostUpdates(administration, builds, sessions, RemoteFake.Of<IFileAccess>(), persist, link, "lab",
            TimeProvider.System, NullLogger.Instance);

        await updates.HandleAsync("harness-desk", new RemoteMessage("host.update", Guid.NewGuid(), null,
            JsonSerializer.SerializeToElement(new RemoteHostUpdate("u1", Project), RemoteJson.Options)), CancellationToken.None);
        // The update session is archived once the finished outcome is seen. The 30 s wait only
        // bounds a hang.
        Assert.Equal(Session, await archived.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        // Nothing is left in the update store, so no pending update survives for a later restart.
        Assert.Empty(await persist.EnumerateAsync(RemoteHostUpdates.StoreName, string.Empty));
    }

    /// <summary>A push whose end, or an update whose acceptance, cannot be answered frees the slot for the next update.</summary>
    [Fact]
    public async Task AnUnansweredPushEndOrUpdateFreesTheSlot()
    {
        await using var relay = RelayStandIn.Start();
        var cipher = new EcdhP256RelayCipher();
        await using var labPeer = await RemotePeerTests.ConnectAsync(relay, cipher, "account", "harness-lab", RelayClientKinds.Harness, "lab");
        await using var deskPeer = await RemotePeerTests.ConnectAsync(relay, cipher, "account", "harness-desk", RelayClientKinds.Harness, "desk");
        var link = new RemoteLink(NullLogger.Instance);
        link.Attach(labPeer.Peer);
        await RemotePeerTests.Eventually(() => link.Find("harness-desk") is not null);
        var sessions = RemoteFake.Of<ISessionManager>(
            ("GetProjectAsync", _ => Task.FromResult(new ProjectSnapshot(Project, "Garden", "/garden", [], "", null!, PermissionMode.Workspace, false, 1))));
        var administration = RemoteFake.Of<IHostAdministration>(("get_HostInstallActionName", _ => "install"),
            ("ReadHostInstallAsync", _ => Task.FromResult(new HostInstallStatus("2", "2", "Linux", null))));
        await using var updates = new RemoteHostUpdates(administration, RemoteFake.Of<IHostBuilds>(), sessions, RemoteFake.Of<IFileAccess>(),
            new OsUserPersist(Directory.CreateTempSubdirectory().FullName), link, "lab", TimeProvider.System, NullLogger.Instance);
        // Wraps a body in a RemoteMessage from "harness-desk" with a fresh id, serialized with
        // RemoteJson.Options like real traffic.
        Task Handle(string type, object body) => updates.HandleAsync("harness-desk", new RemoteMessage(type, Guid.NewGuid(), null,
            JsonSerializer.SerializeToElement(body, RemoteJson.Options)), CancellationToken.None);

        byte[] data = [1, 2, 3];
        // Begins push "p1" announcing 3 bytes, the length of the single chunk sent next.
        await Handle("host.push.begin", new RemoteHostPushBegin("p1", Project, data.Length, "3", "Linux"));
        await Handle("host.push.chunk", new RemoteHostPushChunk("p1", 0, data));
        // Detaching the lab peer leaves the link no way to answer, so the next two handlers throw.
        link.Detach(labPeer.Peer);
        // The end carries the lowercase hex SHA-256 of the three bytes, a valid end, so the throw
        // comes only from the missing link.
        await Assert.ThrowsAsync<RemoteUnavailableException>(() => Handle("host.push.end",
            new RemoteHostPushEnd("p1", Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data)))));
        // An update's acceptance fails in the same way, which must also release the slot.
        await Assert.ThrowsAsync<RemoteUnavailableException>(() => Handle("host.update", new RemoteHostUpdate("u1", Project)));
        link.Attach(labPeer.Peer);
        // With the link back, a new push "p2" begins without an exception, which is what shows the
        // slot was freed.
        await Handle("host.push.begin", new RemoteHostPushBegin("p2", Project, data.Length, "3", "Linux"));
    }

    /// <summary>A Harness that never answers is reported by name once the peer's 30 s have passed (its timer may fire a clock tick early).</summary>
    [Fact]
    public async Task ARequestNobodyAnswersTimesOutAfterThirtySeconds()
    {
        await using var relay = RelayStandIn.Start();
        var cipher = new EcdhP256RelayCipher();
        // This peer is connected but nothing is attached to it, so requests sent to "lab" are
        // never answered.
        await using var silent = await RemotePeerTests.ConnectAsync(relay, cipher, "account", "harness-lab", RelayClientKinds.Harness, "lab");
        await using var desk = await RemotePeerTests.ConnectAsync(relay, cipher, "account", "harness-desk", RelayClientKinds.Harness, "desk");
        var link = new RemoteLink(NullLogger.Instance);
        link.Attach(desk.Peer);
        var began = DateTimeOffset.UtcNow;
        var result = await new RemoteFilesListTool(link).ExecuteAsync(Input(new { destination = "lab", ownerId = Session }), Context(), CancellationToken.None);
        Assert.True(result.Failed);
        Assert.Equal("lab did not answer.", Text(result));
        // Lower bound is the peer's RequestTimeout less 100 ms, allowing the early timer tick. The
        // upper bound allows 10 s of slack.
        Assert.InRange(DateTimeOffset.UtcNow - began, RemotePeer.RequestTimeout - TimeSpan.FromMilliseconds(100), RemotePeer.RequestTimeout + TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Serializes with default options, so property names keep the casing the anonymous objects
    /// use.
    /// </summary>
    internal static JsonElement Input(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// Every run uses a new owner and the shared Project, with no file scope or policies. The
    /// remote tools here read only their JSON input and the link.
    /// </summary>
    internal static AgentToolExecutionContext Context() =>
        new(new ConversationOwner(Guid.NewGuid()), Guid.NewGuid(), "call-1", Project, null, null!, null!, null!, null!) { OperationPolicy = null! };

    /// <summary>
    /// Reads the first content item. It throws if that item is not text.
    /// </summary>
    internal static string Text(AgentToolResult result) => ((ToolTextContent)result.Content[0]).Text;

    /// <summary>
    /// Fails the test with the tool's own message when it failed. Otherwise prefers structured
    /// content and falls back to parsing the text as JSON.
    /// </summary>
    private static JsonElement Json(AgentToolResult result)
    {
        Assert.False(result.Failed, Text(result));
        return result.StructuredContent ?? JsonDocument.Parse(Text(result)).RootElement;
    }

    /// <summary>The lab Harness serving through RemoteDestination, and the desk Harness's link to it.</summary>
    internal sealed class Pair : IAsyncDisposable
    {
        /// <summary>
        /// Everything the Pair must dispose, in the order it was created.
        /// </summary>
        private readonly List<IAsyncDisposable> owned = [];
        public RemoteLink Desk { get; } = new(NullLogger.Instance);
        public RemoteLink Lab { get; } = new(NullLogger.Instance);
        /// <summary>
        /// Assigned in StartAsync, so it is null until then.
        /// </summary>
        public RemoteFiles LabFiles { get; private set; } = null!;

        public void Own(IAsyncDisposable item) => owned.Add(item);

        public static async Task<Pair> StartAsync(Dictionary<string, object> exports, string? linkedPath = null,
            ISessionManager? labSessions = null, IPromptQueue? labPrompts = null)
        {
            var pair = new Pair();
            // The relay is added first and so is disposed last, after the peers and services that
            // use it.
            var relay = RelayStandIn.Start();
            pair.owned.Add(relay);
            var cipher = new EcdhP256RelayCipher();
            var labPeer = await RemotePeerTests.ConnectAsync(relay, cipher, "account", "harness-lab", RelayClientKinds.Harness, "lab");
            var deskPeer = await RemotePeerTests.ConnectAsync(relay, cipher, "account", "harness-desk", RelayClientKinds.Harness, "desk");
            pair.owned.Add(labPeer);
            pair.owned.Add(deskPeer);
            var logger = NullLogger.Instance;
            var lab = pair.Lab;
            lab.Attach(labPeer.Peer);
            pair.Desk.Attach(deskPeer.Peer);
            // Waits until the lab link knows the desk, so the lab can answer the first request
            // from the desk.
            await RemotePeerTests.Eventually(() => lab.Find("harness-desk") is not null);

            // Tests that pass their own session manager replace the default one from Sessions.
            var sessions = labSessions ?? Sessions(linkedPath);
            // The scope reports any path as a file named by its last segment and opens the real
            // file. Any path refusal therefore happens above it.
            var scope = RemoteFake.Of<IFileScope>(
                ("GetInfoAsync", args => Task.FromResult(new FileEntry((string)args[0]!, Path.GetFileName((string)args[0]!), FileEntryKind.File, null, null))),
                ("OpenReadAsync", args => Task.FromResult<Stream>(File.OpenRead((string)args[0]!))));
            // RemoteFiles gets the scope only through IFileAccess.ForSessionAsync. Its other
            // dependencies are null.
            var files = pair.LabFiles = new RemoteFiles(null!, null!, RemoteFake.Of<IFileAccess>(("ForSessionAsync", _ => Task.FromResult(scope))),
                null!, sessions, TimeProvider.System, logger);
            var transfers = new RemoteTransfers(lab);
            transfers.Start();
            var signIns = new RemoteSignIns(lab, logger);
            // Import returns the export registered for a plugin id, and a missing id throws
            // KeyNotFoundException from the dictionary.
            var services = RemoteFake.Of<IPluginServices>(("Import", args => exports[(string)args[0]!]));
            // The dependencies are exactly the export ids, each bound at version 1.0, so
            // integrations are offered only for exports a test supplied.
            var assemblies = RemoteFake.Of<IPluginAssemblies>(
                ("get_Dependencies", _ => exports.Keys.Select(id => new PluginDependencyBinding(id, "1.0", Guid.NewGuid())).ToList()),
                ("LoadAsync", args => Task.FromResult(Assembly.Load(Path.GetFileNameWithoutExtension((string)args[0]!)))));
            // The plugin context carries the services and assemblies proxies. Every other
            // constructor parameter gets a default from PluginContextOf.
            var integrations = await RemoteIntegrations.LoadAsync(RemoteJobsTests.PluginContextOf(services, assemblies), lab, files, signIns, transfers, logger, CancellationToken.None);
            // The destination serves with the given prompt queue or an empty proxy. RemoteServing
            // holds only the sign-ins, transfers and integrations.
            var destination = new RemoteDestination(sessions, null!, null!, labPrompts ?? RemoteFake.Of<IPromptQueue>(), files, null!, null!, null!, null!, null!,
                new RemoteServing(null!, null!, null!, null!, null!, null!, signIns, transfers, integrations), lab, TimeProvider.System, logger);
            // Started before being owned. If the start throws, the items already owned are left
            // undisposed.
            await destination.StartAsync(CancellationToken.None);
            pair.owned.Add(destination);
            pair.owned.Add(integrations);
            return pair;
        }

        /// <summary>
        /// Every tool runs with a new Context, so no two runs share an owner.
        /// </summary>
        public ValueTask<AgentToolResult> RunAsync(IAgentToolHandler tool, object input)
            => tool.ExecuteAsync(Input(input), Context(), CancellationToken.None);

        public async ValueTask DisposeAsync()
        {
            // Reverse order stops the newest services before the peers and relay they depend on.
            foreach (var item in Enumerable.Reverse(owned)) await item.DisposeAsync();
        }

        private static ISessionManager Sessions(string? linkedPath)
        {
            var session = new SessionSnapshot(Session, Project, "Weeding", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, false,
                null!, [], null!, false, false, null!, null!, null!, null!);
            var project = new ProjectSnapshot(Project, "Garden", "/garden", [], "", null!, PermissionMode.Workspace, false, 1);
            // Without a linked path the transcript holds plain "hello". With one, the note links
            // the file by name and full path.
            var note = linkedPath is null ? "hello" : SourceFilesNote.Append("look", [(Path.GetFileName(linkedPath), linkedPath)]);
            // Only the lab's listing and transcript calls are answered. Every other call returns a
            // default.
            return RemoteFake.Of<ISessionManager>(
                ("ListProjectsAsync", _ => Task.FromResult<IReadOnlyList<ProjectSnapshot>>([project])),
                ("ListSessionsAsync", _ => Task.FromResult<IReadOnlyList<SessionSnapshot>>([session])),
                ("ReadTranscriptAsync", args => Task.FromResult(((TranscriptPage)args[1]!).AfterSequence is null
                    ? new TranscriptResult([new TranscriptEntry(Guid.NewGuid(), 1, "user", note, null!, [])], null)
                    : new TranscriptResult([], null))));
        }
    }

    /// <summary>A plugin context as the host builds one: the given services, and a fake for every other contract.</summary>
    internal static PluginContext PluginContextOf(params object[] given)
    {
        // Single requires PluginContext to have exactly one non-public instance constructor and
        // throws otherwise.
        var constructor = typeof(PluginContext).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single();
        // Fills parameters by name: a fixed "taldenix.remote" descriptor, a new generation id and
        // the test's base folder. Any other parameter gets the first given object assignable to
        // its type, else RemoteFake.Default: a proxy for an interface, a default for a value type,
        // null otherwise.
        return (PluginContext)constructor.Invoke([.. constructor.GetParameters().Select(parameter => parameter.Name switch
        {
            "plugin" => new PluginDescriptor("taldenix.remote", "Remote", "1.0", "Remote control"),
            "generationId" => Guid.NewGuid(),
            "packageDirectory" => AppContext.BaseDirectory,
            _ => given.FirstOrDefault(parameter.ParameterType.IsInstanceOfType)
                ?? RemoteFake.Default(parameter.ParameterType),
        })]);
    }
}
