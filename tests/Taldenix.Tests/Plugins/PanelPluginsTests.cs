/*
 * Plugin code is reached three ways. LoadAsync reads a package's plugin.json from the test
 * output's plugins folder, constructs its entry, binds it to a PluginContext assembled by
 * reflection from fakes that record each registration, and runs OnLoad then Start. Other tests
 * start the program through SessionsBootstrap and run a published tool with RunAsync. The Git
 * panel tests load the git plugin's assembly and drive its internal workspace state by reflection.
 * Tool handlers receive contexts from Call or RunAsync, and the UI tests show dock windows and
 * pump the Avalonia dispatcher until text or controls appear.
 */
using System.Reflection;
using Avalonia.Headless;
using Avalonia.VisualTree;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Taldenix.Common.Pdf;
using Taldenix.Tests.Remote;
using Xunit;

namespace Taldenix.Tests.Plugins;

/// <summary>
/// The panel and conversation plugins (file viewer, git, todo, questions, session control) as the desktop loads them:
/// from plugins/&lt;id&gt;-&lt;version&gt;/, bound to a context, loaded and started; each job then runs through the
/// tool handler the plugin registered with the host.
/// </summary>
public sealed class PanelPluginsTests
{
    /// <summary>One loaded package and what its OnLoad registered with the host.</summary>
    private sealed class Loaded
    {
        /// <summary>
        /// The manifest is kept so that a test can compare what a package declares with what its
        /// OnLoad registered.
        /// </summary>
        public required PluginManifest Manifest { get; init; }
        /// <summary>
        /// Tools are keyed by id with ordinal comparison. Dictionary.Add throws on a duplicate id,
        /// so a package that registers one id twice, directly or through a tool source, fails while
        /// it loads.
        /// </summary>
        public Dictionary<string, IAgentToolHandler> Tools { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Surfaces, handlers and exports keep their registration order, because the comparison
        /// test checks them as ordered sequences.
        /// </summary>
        public List<string> Surfaces { get; } = [];
        public List<string> Handlers { get; } = [];
        public List<string> Exports { get; } = [];
        /// <summary>
        /// Each invocation passed to OpenAsync is kept here.
        /// </summary>
        public List<PanelInvocation> Panels { get; } = [];
    }

    /// <summary>
    /// Fixed ids are shared by every test in the class: Sessions answers GetSessionAsync only for
    /// Session, and Call uses Session as the owner and Project as the project.
    /// </summary>
    private static readonly Guid Project = Guid.NewGuid(), Session = Guid.NewGuid();

    /// <summary>
    /// Objects in given take precedence over the default fakes whenever one fits a context
    /// constructor parameter's type.
    /// </summary>
    private static async Task<Loaded> LoadAsync(string id, params object[] given)
    {
        PathRules.Use(SdkPlatform.CreatePathRules());
        string package = Path.Combine(AppContext.BaseDirectory, "plugins", id + "-1.0.0.0");
        PluginManifest manifest;
        await using (var stream = File.OpenRead(Path.Combine(package, "plugin.json")))
            manifest = await PluginManifestReader.ReadAsync(stream);
        // The loader prepares the entry assembly with the manifest's exports and dependencies, and
        // Construct creates the plugin instance that is bound below.
        var plugin = new PluginAssemblyLoader(new UnsupportedNativeImageInspector())
            .Prepare(package, manifest.Entry, manifest.Exports, dependencies: manifest.Dependencies).Construct();
        var loaded = new Loaded { Manifest = manifest };
        // A single completed registration handle is reused for every registration call.
        var registration = ValueTask.FromResult(RemoteFake.Of<IPluginRegistration>());
        // Each fake answers only the listed members. Export records the exported id. Import
        // returns a PDF engine fake when its second argument is "pdf.engine" and an
        // IConversationClears fake for any other name.
        object[] fakes =
        [
            RemoteFake.Of<IPluginServices>(("get_Logging", _ => NullLoggerFactory.Instance),
                ("Export", args => { loaded.Exports.Add((string)args[0]!); return null; }),
                ("Import", args => (string)args[1]! == "pdf.engine" ? RemoteFake.Of<IPdfEngine>() : RemoteFake.Of<IConversationClears>())),
            RemoteFake.Of<IPluginUi>(("RegisterAsync", args => { loaded.Surfaces.Add((string)args[0]!); return registration; })),
            RemoteFake.Of<IPluginToolRegistry>(("RegisterAsync", args => { loaded.Tools.Add((string)args[0]!, (IAgentToolHandler)args[1]!); return registration; }),
                ("RegisterHelpAsync", _ => registration),
                // A workflow source's tools, as its publication hands them to the host.
                ("RegisterSourceAsync", _ => ValueTask.FromResult(RemoteFake.Of<IPluginToolSourceRegistration>(("PublishAsync", args =>
                {
                    // Tools published through a tool source go into the same dictionary as tools
                    // registered directly, so the manifest comparison covers both.
                    foreach (var tool in ((ToolSourceSnapshot)args[0]!).Tools) loaded.Tools.Add(tool.Definition.Id, tool.Handler);
                    return ValueTask.CompletedTask;
                }))))),
            RemoteFake.Of<IAgentContextRegistry>(("RegisterAsync", args => { loaded.Handlers.Add((string)args[0]!); return registration; })),
            RemoteFake.Of<IRightPanels>(("OpenAsync", args =>
            {
                // Each opened panel is recorded and answered as Opened under a new id.
                loaded.Panels.Add((PanelInvocation)args[0]!);
                return Task.FromResult(new PanelOpenResult(PanelOpenStatus.Opened, Guid.NewGuid()));
            })),
        ];
        // Single() requires PluginContext to have exactly one non-public instance constructor; the
        // call throws if it has none or several.
        var constructor = typeof(PluginContext).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single();
        // Parameters named plugin, generationId and packageDirectory are filled by name. Any other
        // parameter takes the first object in given, then in fakes, that is an instance of its
        // type, and otherwise RemoteFake.Default. For example, LoadAsync("taldenix.questions",
        // sessions, prompts) fills the ISessionManager and IPrompts parameters with those two
        // objects.
        plugin.Bind((PluginContext)constructor.Invoke([.. constructor.GetParameters().Select(parameter => parameter.Name switch
        {
            "plugin" => new PluginDescriptor(id, manifest.Name, manifest.Version.ToString(), manifest.Description),
            "generationId" => Guid.NewGuid(),
            "packageDirectory" => package,
            _ => given.Concat(fakes).FirstOrDefault(parameter.ParameterType.IsInstanceOfType) ?? RemoteFake.Default(parameter.ParameterType),
        })]));
        // OnLoad runs before Start, and the recording fakes capture whatever either of them
        // registers.
        await plugin.OnLoad(CancellationToken.None);
        await plugin.Start(CancellationToken.None);
        return loaded;
    }

    /// <summary>
    /// A non-null originatingSession is how the tests call a tool as a background worker. The disk
    /// scope is rooted at root, and the policy pairs Workspace permission with a read-only command
    /// sandbox.
    /// </summary>
    private static AgentToolExecutionContext Call(string root, Guid? originatingSession = null) =>
        new(new ConversationOwner(Session), Guid.NewGuid(), "call-1", Project, originatingSession, new FileToolsTests.DiskScope(root),
            new ExecutionPolicy(PermissionMode.Workspace, CommandSandboxLevel.ReadOnly, false, []), null!, null!) { OperationPolicy = null! };

    /// <summary>
    /// Any id other than Session gets a null snapshot. The answers passed in more follow the
    /// default GetSessionAsync answer in the same fake.
    /// </summary>
    private static ISessionManager Sessions(params (string Member, Func<object?[], object?> Answer)[] more) => RemoteFake.Of<ISessionManager>(
        [("GetSessionAsync", args => Task.FromResult<SessionSnapshot?>((Guid)args[0]! == Session
            ? new SessionSnapshot(Session, Project, "Tidy", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, false, null!, [], null!, false, false, null!, null!, null!, null!)
            : null)), .. more]);

    /// <summary>
    /// All text contents are concatenated and other content kinds are ignored; a result with no
    /// text gives "".
    /// </summary>
    private static string Text(AgentToolResult result) => string.Concat(result.Content.OfType<ToolTextContent>().Select(content => content.Text));

    /// <summary>
    /// A tool of a package that the program's startup pass loaded (with core sessions), as the session's agent run finds it, run
    /// in the session's folder (<paramref name="session"/>, else the bootstrap's).
    /// </summary>
    internal static async Task<AgentToolResult> RunAsync(Taldenix.Tests.Sessions.SessionsBootstrap program, string toolId, string input, Guid? session = null)
    {
        // The tool runs for the given session, or for the bootstrap's own session when none is
        // given.
        var owner = session ?? program.Session.Id;
        var folder = (await program.Sessions.ReadSessionSnapshotAsync(owner, CancellationToken.None))!.WorkingDirectory;
        var publication = program.Provider.GetRequiredService<PluginPublicationState>().Current;
        // The tool is looked up in a run snapshot of the current publication; when it is missing,
        // the error lists the generations that are running, to show which packages did start.
        var tool = PluginToolRunSnapshot.Capture(publication, program.Project.Id, owner, null, PermissionMode.Workspace, null!, []).Find(toolId)
            ?? throw new KeyNotFoundException(toolId + " is not published; running: " + string.Join(", ", publication.Generations.Keys));
        // The lease is held for the whole call and released when the method returns.
        using var lease = tool.Acquire()!;
        var policy = new ExecutionPolicy(PermissionMode.Workspace, CommandSandboxLevel.ReadOnly, false, []);
        // The file scope is rooted at the session's working folder, and its policy callback
        // returns the same policy as the context.
        var scope = program.Provider.GetRequiredService<IFileScopeFactory>().Create(
            () => new FileScopeSnapshot(folder, PermissionMode.Workspace, [new FileRoot(folder, true)]), _ => Task.FromResult(policy));
        // The operation policy is given the session folder and the system temp folder, and the
        // executing context carries the same read-only sandbox policy.
        var context = new AgentToolExecutionContext(new ConversationOwner(owner), Guid.NewGuid(), "call-1", program.Project.Id, null, scope, policy, null!, null!)
            { OperationPolicy = new InvocationOperationPolicy([], policy, folder, Path.GetTempPath()) };
        // BindContext adapts the context to the published tool before the handler runs, and the
        // call is capped at 60 s.
        return await lease.Handler.ExecuteAsync(JsonElement.Parse(input), tool.BindContext(context), CancellationToken.None).AsTask().WaitAsync(TimeSpan.FromSeconds(60));
    }

    [Fact]
    public async Task EachPackageRegistersTheToolsPanelsHandlersAndExportsItsManifestDeclares()
    {
        // Each of the five packages is loaded fresh through LoadAsync.
        foreach (var id in new[] { "taldenix.fileviewer", "taldenix.git", "taldenix.todo", "taldenix.questions", "taldenix.session-control" })
        {
            var loaded = await LoadAsync(id);
            // Tool ids are sorted on both sides because dictionary order is not the manifest's
            // declaration order; the other three lists are compared in order.
            Assert.Equal(loaded.Manifest.Tools.Select(tool => tool.Id).Order(), loaded.Tools.Keys.Order());
            Assert.Equal(loaded.Manifest.Surfaces.Select(surface => surface.Id), loaded.Surfaces);
            Assert.Equal(loaded.Manifest.InstructionHandlers, loaded.Handlers);
            Assert.Equal(loaded.Manifest.ServiceExports.Select(export => export.Id), loaded.Exports);
        }
    }

    /// <summary>The shell's right dock shown in a window: its view renders the host's panels.</summary>
    private static (PluginDockHost Host, Avalonia.Controls.Window Window) RightDock(Taldenix.Tests.Sessions.SessionsBootstrap program)
    {
        var shell = program.Provider.GetRequiredService<Taldenix.Agent.Host.Ui.Shell.ShellContext>();
        var window = new Avalonia.Controls.Window { Width = 1200, Height = 800,
            Content = new Taldenix.Agent.Host.Ui.Components.Shell.PluginDock(shell, new Avalonia.Controls.Border()).Dock };
        // The shell context is set on the window before Show, so the dock's views can find it once
        // they are attached.
        window.SetValue(Taldenix.Agent.Host.Ui.Shell.ShellContext.ContextProperty, shell);
        window.Show();
        // Running the dispatcher's pending jobs lets the first layout attach the dock before the
        // host is returned.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The returned host is the keyed right-panel service, so the test sees the same panel list
        // the dock renders.
        return (program.Provider.GetRequiredKeyedService<PluginDockHost>(PluginDockPlacement.RightPanel), window);
    }

    /// <summary>open_file, from the file viewer package the program's start loaded, opens a file of the session's folder in the files panel (the right dock's), and refuses a folder.</summary>
    [Fact]
    public Task OpenFileOpensTheFileInTheFilesPanelButRefusesAFolder() => Shell.UiSession.Run(async () =>
    {
        await using var program = await Taldenix.Tests.Sessions.SessionsBootstrap.StartAsync("taldenix.fileviewer");
        var root = (await program.Sessions.ReadSessionSnapshotAsync(program.Session.Id, CancellationToken.None))!.WorkingDirectory;
        Directory.CreateDirectory(Path.Combine(root, "src"));
        await File.WriteAllTextAsync(Path.Combine(root, "src", "a.cs"), "class A\n{\n}\n");
        var (dock, window) = RightDock(program);

        // The path is relative to the session's working folder.
        var opened = await RunAsync(program, "open_file", """{"path":"src/a.cs","line":2,"viewMode":"source"}""");
        Assert.False(opened.Failed, Text(opened));
        Assert.Equal("Opened src/a.cs", Text(opened));
        // Exactly one panel is open, and it is the file viewer's files contribution.
        Assert.Equal(new ContributionKey("taldenix.fileviewer", "files"), Assert.Single(await dock.GetSnapshotAsync()).Target);

        var folder = await RunAsync(program, "open_file", """{"path":"src"}""");
        Assert.True(folder.Failed);
        // The refused folder opens no second panel.
        Assert.Single(await dock.GetSnapshotAsync());
        window.Close();
    });

    /// <summary>git_diff, from the git package the program's startup pass loaded, opens the file's diff against the reference in the git panel.</summary>
    [Fact]
    public Task GitDiffOpensTheFilesDiffAgainstTheReferenceInTheGitPanel() => Shell.UiSession.Run(async () =>
    {
        await using var program = await Taldenix.Tests.Sessions.SessionsBootstrap.StartAsync("taldenix.git");
        var root = (await program.Sessions.ReadSessionSnapshotAsync(program.Session.Id, CancellationToken.None))!.WorkingDirectory;
        await File.WriteAllTextAsync(Path.Combine(root, "a.txt"), "one\n");
        var (dock, window) = RightDock(program);

        // The file is compared against HEAD~1, and the reply names the Git panel.
        var result = await RunAsync(program, "git_diff", """{"path":"a.txt","gitReference":"HEAD~1"}""");
        Assert.Equal("Opened the diff of a.txt in the Git panel.", Text(result));
        Assert.Equal(new ContributionKey("taldenix.git", "git"), Assert.Single(await dock.GetSnapshotAsync()).Target);
        window.Close();
    });

    /// <summary>goal, from the goals package the program's startup pass loaded, keeps the session's goal until evidence meets it.</summary>
    [Fact]
    public Task GoalKeepsTheSessionsGoalUntilItIsMet() => Shell.UiSession.Run(async () =>
    {
        await using var program = await Taldenix.Tests.Sessions.SessionsBootstrap.StartAsync("taldenix.goals");
        Assert.Contains("Goal: Pursuing goal", Text(await RunAsync(program, "goal", """{"action":"set","objective":"Ship the parser","completionConditions":["The parser tests pass"]}""")));
        // With one completion condition, an empty evidence list is refused; one evidence line is
        // enough to complete the goal.
        Assert.True((await RunAsync(program, "goal", """{"action":"complete","evidence":[]}""")).Failed);
        Assert.False((await RunAsync(program, "goal", """{"action":"complete","evidence":["dotnet test: 12 passed"]}""")).Failed);
        Assert.StartsWith("Goal: Goal met", Text(await RunAsync(program, "goal", """{"action":"show"}""")));
    });

    /// <summary>todo, from the package the program's start loaded, keeps the session's tasks in the project's data folder.</summary>
    [Fact]
    public Task TodoAddsCompletesAndListsTheSessionsTasks() => Shell.UiSession.Run(async () =>
    {
        await using var program = await Taldenix.Tests.Sessions.SessionsBootstrap.StartAsync("taldenix.todo");
        async Task<JsonElement> Todo(string input)
        {
            var result = await RunAsync(program, "todo", input);
            Assert.False(result.Failed, Text(result));
            return JsonElement.Parse(Text(result));
        }

        // The surrounding spaces are trimmed away: the listing below shows "Write the test".
        await Todo("""{"action":"add","taskText":"  Write the test  "}""");
        var added = await Todo("""{"action":"add","taskText":"Ship it"}""");
        // The first entry of tasks in the second add's reply is the earlier task, because
        // completing that id turns "Write the test" to done in the listing.
        var first = added.GetProperty("tasks")[0].GetProperty("id").GetString();
        await Todo($$"""{"action":"complete","taskIds":["{{first}}"]}""");
        var listed = await Todo("""{"action":"list"}""");
        var tasks = listed.GetProperty("tasks").EnumerateArray().Select(task => (task.GetProperty("text").GetString(), task.GetProperty("status").GetString())).ToArray();
        Assert.Equal([("Write the test", "done"), ("Ship it", "open")], tasks);
        // Text made only of spaces is refused.
        Assert.True((await RunAsync(program, "todo", """{"action":"add","taskText":"   "}""")).Failed);
    });

    /// <summary>Selects the program's session and waits until the published navigation, under which the docks open a panel, shows it.</summary>
    private static async Task SelectAsync(Taldenix.Tests.Sessions.SessionsBootstrap program)
    {
        // Selecting the session is capped at 30 s, and the dispatcher is then pumped until the
        // navigation view reports the selection.
        await program.Sessions.SelectSessionAsync(program.Session.Id).WaitAsync(TimeSpan.FromSeconds(30));
        var view = program.Provider.GetRequiredService<ISessionsView>();
        await Pump(() => view.Navigation.SelectedSessionId == program.Session.Id);
    }

    /// <summary>Runs the dispatcher until the condition holds or some 60 s pass.</summary>
    private static async Task Pump(Func<bool> until)
    {
        // The loop runs until about 60,000 ms of 20 ms delays have passed, or about 3,000 rounds;
        // time spent running jobs is not counted. It returns quietly on timeout, so each caller
        // asserts afterwards.
        for (var waited = 0; !until() && waited < 60_000; waited += 20)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Only effectively visible text blocks count, and a null Text is read as "".
    /// </summary>
    private static IEnumerable<string> Shown(Avalonia.Controls.Window window) => window.GetVisualDescendants()
        .OfType<Avalonia.Controls.TextBlock>().Where(block => block.IsEffectivelyVisible).Select(block => block.Text ?? "");

    /// <summary>The tasks panel of the todo package the program's start loaded, shown in the right dock, lists the task todo added to the selected session.</summary>
    [Fact]
    public Task TheTasksPanelShowsTheTaskTodoAddedToTheSelectedSession() => Shell.UiSession.Run(async () =>
    {
        await using var program = await Taldenix.Tests.Sessions.SessionsBootstrap.StartAsync("taldenix.todo");
        await SelectAsync(program);
        var (dock, window) = RightDock(program);
        // The task is added before the panel is shown, so the panel must read existing tasks
        // rather than only later changes.
        Assert.False((await RunAsync(program, "todo", """{"action":"add","taskText":"Water the pears"}""")).Failed);

        Assert.Equal(PanelOpenStatus.Opened, (await dock.ShowAsync(new ContributionKey("taldenix.todo", "tasks"))).Status);
        await Pump(() => Shown(window).Contains("Water the pears"));
        Assert.Contains("Water the pears", Shown(window));
        window.Close();
    });

    /// <summary>
    /// The Git panel of the git package the program's start loaded, shown in the right dock for the selected session of a Git
    /// project, lists the file changed in the session's folder and its branch: core.git reads them in the session's scope.
    /// Closed as the program closes, its generation then unloads within its deadline.
    /// </summary>
    [Fact]
    public Task TheGitPanelShowsTheSelectedSessionsChangesAndBranch() => Shell.UiSession.Run(async () =>
    {
        await using var program = await Taldenix.Tests.Sessions.SessionsBootstrap.StartAsync(true, "taldenix.git");
        // The session's folder is its workspace, holding its worktree of the project's repository.
        var root = (await program.Sessions.ReadSessionSnapshotAsync(program.Session.Id, CancellationToken.None))!.WorkingDirectory;
        // The file goes into the folder named after the project's working directory, inside the
        // session's folder.
        await File.WriteAllTextAsync(Path.Combine(root, Path.GetFileName(program.Project.WorkingDirectory), "b.txt"), "two\n");
        await SelectAsync(program);
        var (dock, window) = RightDock(program);

        Assert.Equal(PanelOpenStatus.Opened, (await dock.ShowAsync(new ContributionKey("taldenix.git", "git"))).Status);
        await Pump(() => Shown(window).Contains("b.txt"));
        Assert.Contains("b.txt", Shown(window));
        // No visible text may mention core.git.
        Assert.DoesNotContain(Shown(window), text => text.Contains("core.git"));
        // As closing takes the shell from the program's window, the dock leaves this one.
        window.Content = null;
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        window.Close();
        // Disposing the lifetime stops the program's plugins before unloads are checked.
        await program.Provider.GetRequiredService<Taldenix.Agent.Host.Core.ApplicationLifetime>().DisposeAsync();
        var unloads = program.Provider.GetRequiredService<GenerationUnloadMonitor>();
        // After waiting up to 30 s for the unload observations, no git generation may remain
        // retained.
        await unloads.WaitForObservationsAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.DoesNotContain(unloads.Retained, retained => retained.PluginId == "taldenix.git");
    });

    /// <summary>With Git unavailable, Refresh in the Git panel of a chosen folder keeps the panel's reason and leaves it not scanning.</summary>
    [Fact]
    public async Task RefreshInTheGitPanelWithGitUnavailableKeepsItsReason()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The git plugin's internal workspace state type is loaded straight from the package
        // folder, without the host.
        var type = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "plugins", "taldenix.git-1.0.0.0", "Taldenix.Agent.Plugins.Git.dll"))
            .GetType("Taldenix.Agent.Plugins.Git.GitWorkspaceState")!;
        // The application scope reports the chosen folder as a directory entry.
        var scope = RemoteFake.Of<IFileScope>(("GetInfoAsync", _ => Task.FromResult(new FileEntry(folder, Path.GetFileName(folder), FileEntryKind.Directory, null, null))));
        // Constructor arguments are given in order: file access, git access that reports git
        // unavailable (GitCapabilities(false)), sessions, UI, notifier, a folder picker that
        // returns the temporary folder, right panels and a cancellation token.
        var state = (IAsyncDisposable)Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null,
        [
            RemoteFake.Of<IFileAccess>(("ForApplicationAsync", _ => Task.FromResult(scope))),
            RemoteFake.Of<IGitAccess>(("GetCapabilitiesAsync", _ => Task.FromResult(new Taldenix.Common.Git.GitCapabilities(false)))),
            RemoteFake.Of<ISessionManager>(), RemoteFake.Of<IPluginUi>(), RemoteFake.Of<INotifier>(),
            RemoteFake.Of<IFolderPicker>(("PickFolderAsync", _ => Task.FromResult(folder))), RemoteFake.Of<IRightPanels>(), CancellationToken.None,
        ], null)!;
        // Every invoked method is a non-public instance method that takes only a cancellation
        // token and returns a Task.
        Task Call(string name) => (Task)type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(state, [CancellationToken.None])!;
        object Shown(string name)
        {
            // Shown is read anew on each call, so each assertion sees the latest state after
            // refresh.
            var shown = type.GetProperty("Shown", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(state)!;
            return shown.GetType().GetProperty(name)!.GetValue(shown)!;
        }

        // A folder is chosen first so that the refresh has a folder to scan.
        await Call("ChooseFolderAsync");
        await Call("RefreshAsync");
        Assert.False((bool)Shown("Scanning"));
        Assert.StartsWith("Git is unavailable.", (string)Shown("Diagnostic"));
        await state.DisposeAsync();
    }

    /// <summary>When the Git panel stops following a session while its scan still runs, the scan publishes none of the old rows.</summary>
    [Fact]
    public async Task TheGitPanelDropsTheScanOfASessionItNoLongerFollows()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // listing completes once the scan reaches the root, and release holds that listing until
        // the test lets it go.
        var listing = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        // The root lists one folder once released; that folder cannot be read, which makes a row.
        async Task<IReadOnlyList<FileEntry>> List(string directory)
        {
            // Any directory other than the root throws, so the sub folder returned below cannot be
            // read.
            if (directory != root) throw new IOException("unreadable");
            listing.TrySetResult();
            await release.Task;
            return [new FileEntry(Path.Combine(root, "sub"), "sub", FileEntryKind.Directory, null, null)];
        }
        // The application scope lists folders, and the session scope supplies the root the scan
        // starts from.
        var application = RemoteFake.Of<IFileScope>(("ListAsync", args => List((string)args[0]!)));
        var scope = RemoteFake.Of<IFileScope>(("GetSnapshotAsync", _ => Task.FromResult(new FileScopeSnapshot(root, PermissionMode.Workspace, [new FileRoot(root, true)]))));
        var type = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "plugins", "taldenix.git-1.0.0.0", "Taldenix.Agent.Plugins.Git.dll"))
            .GetType("Taldenix.Agent.Plugins.Git.GitWorkspaceState")!;
        var state = (IAsyncDisposable)Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null,
        [
            RemoteFake.Of<IFileAccess>(("ForApplicationAsync", _ => Task.FromResult(application)), ("ForSessionAsync", _ => Task.FromResult(scope))),
            RemoteFake.Of<IGitAccess>(("GetCapabilitiesAsync", _ => Task.FromResult(new Taldenix.Common.Git.GitCapabilities(true)))),
            Sessions(), RemoteFake.Of<IPluginUi>(), RemoteFake.Of<INotifier>(), RemoteFake.Of<IFolderPicker>(), RemoteFake.Of<IRightPanels>(), CancellationToken.None,
        ], null)!;
        // The call goes to the non-public FollowSessionAsync with a snapshot, or null to stop
        // following.
        Task Follow(SessionSnapshot? session) => (Task)type.GetMethod("FollowSessionAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(state, [session, CancellationToken.None])!;

        // Following starts without being awaited, so the scan can block inside the root's listing.
        var followed = Follow(new SessionSnapshot(Session, Project, "Tidy", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, false, null!, [], null!, false, false, null!, null!, null!, null!));
        // Waiting for listing guarantees the scan is blocked before following stops.
        await listing.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await Follow(null);
        release.SetResult();
        // Record.ExceptionAsync absorbs any exception from the abandoned follow, so the test
        // checks only what is shown.
        await Record.ExceptionAsync(() => followed);
        var shown = type.GetProperty("Shown", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(state)!;
        Assert.Empty((System.Collections.IEnumerable)shown.GetType().GetProperty("Repositories")!.GetValue(shown)!);
        await state.DisposeAsync();
    }

    /// <summary>
    /// request_user, from the questions package the program's start loaded, called by the session's model (the stand-in, asked to
    /// call it): the question is opened, each later turn of the session is told it waits (the open-questions context), its card
    /// waits among the host's prompts, and the user's answer there closes it and reaches the session.
    /// </summary>
    [Fact]
    public Task RequestUserOpensAQuestionThatTheTurnContextListsUntilTheUserAnswersIt() => Shell.UiSession.Run(async () =>
    {
        await using var program = await Taldenix.Tests.Sessions.SessionsBootstrap.StartAsync("taldenix.questions");
        var owner = new ConversationOwner(program.Session.Id);
        // The session's open-question context is rebuilt from a fresh run snapshot each time; the
        // suffix is null when no plugin adds any text.
        async Task<string?> OpenQuestions()
        {
            var snapshot = PluginToolRunSnapshot.Capture(program.Provider.GetRequiredService<PluginPublicationState>().Current, program.Project.Id,
                program.Session.Id, null, PermissionMode.Workspace, null!, []);
            var session = (await program.Sessions.ReadSessionSnapshotAsync(program.Session.Id, CancellationToken.None))!;
            return (await PluginAgentContext.ComposeAsync(snapshot.Instructions, new AgentTurnContext(program.Project.Id, "Go on", "", "", session, null!,
                owner) { UserRequests = [] })).PromptSuffix;
        }

        // The prompt text names the request_user call and its JSON input; enqueueing is capped at
        // 60 s.
        await program.Sessions.EnqueuePromptAsync(program.Session.Id, new PromptInput(
            """call request_user {"kind":"blocker","decisionMessage":"Deploy now?","choices":["Now","Later"],"recommended":["Later"]}""", [])).WaitAsync(TimeSpan.FromSeconds(60));
        // The first tool entry in the session's transcript is the reply of request_user.
        var opened = await program.TranscriptEntryAsync(owner, entry => entry.Role == "tool");
        Assert.Contains("Question opened. Question id: ", opened.Text);
        Assert.Contains(": Deploy now?", await OpenQuestions());

        var prompts = program.Provider.GetRequiredService<Taldenix.Agent.Host.Core.Prompts.PendingPrompts>();
        // The test polls up to 100 times at 100 ms, about 10 s, for a pending prompt whose feature
        // id is the questions package.
        for (var wait = 0; wait < 100 && !(await prompts.ListAsync()).Any(prompt => prompt.FeatureId == "taldenix.questions"); wait++) await Task.Delay(100);
        var card = Assert.Single(await prompts.ListAsync(), prompt => prompt.FeatureId == "taldenix.questions");
        // The card is answered with the single choice "Later".
        await prompts.AnswerAsync(card.Id, new AskReply([new PromptAnswer(["Later"], null)]));
        // Only entries after the opened reply count, and the answer must appear there as the
        // quoted choice.
        var answered = await program.TranscriptEntryAsync(owner, entry => entry.Sequence > opened.Sequence && entry.Text.Contains("\"Later\""));
        Assert.Contains("Human answer", answered.Text);
        // Once the question is answered, the turn context lists no open question.
        Assert.Null(await OpenQuestions());
    });

    /// <summary>
    /// The terminal panel of the package the program's start loaded, mounted in the bottom dock for the selected session's project:
    /// New shell starts a shell on a pseudo-terminal, and a command typed on its screen shows its output there.
    /// </summary>
    [Fact]
    public Task TheTerminalPanelRunsACommandTypedInANewShell() => Shell.UiSession.Run(async () =>
    {
        await using var program = await Taldenix.Tests.Sessions.SessionsBootstrap.StartAsync("taldenix.terminal");
        await SelectAsync(program);
        var shell = program.Provider.GetRequiredService<Taldenix.Agent.Host.Ui.Shell.ShellContext>();
        var window = new Avalonia.Controls.Window { Width = 1000, Height = 600, Content = new Taldenix.Agent.Host.Ui.Components.Shell.BottomDock(shell) };
        window.SetValue(Taldenix.Agent.Host.Ui.Shell.ShellContext.ContextProperty, shell);
        string? copied = null;
        // The handler captures the text the terminal copies, and handledEventsToo lets it run even
        // after another handler marks the event handled.
        window.AddHandler(Taldenix.Agent.Common.UI.Controls.TextCopy.RequestedEvent, (_, e) => { copied = e.Text; e.Handled = true; }, handledEventsToo: true);
        window.Show();
        var dock = program.Provider.GetRequiredKeyedService<PluginDockHost>(PluginDockPlacement.BottomPanel);
        Assert.Equal(PanelOpenStatus.Opened, (await dock.ShowAsync(new ContributionKey("taldenix.terminal", "terminal"))).Status);
        // Only an enabled New shell button counts, so pumping waits until the panel can start a
        // shell.
        Avalonia.Controls.Button? NewShell() => window.GetVisualDescendants().OfType<Avalonia.Controls.Button>()
            .FirstOrDefault(button => button.Content as string == "New shell" && button.IsEffectivelyEnabled);
        await Pump(() => NewShell() is not null);
        NewShell()!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        string Screen()
        {
            // Before the terminal view exists the screen reads as "". Otherwise the whole screen
            // is selected and copied, and the captured text is returned.
            if (window.GetVisualDescendants().OfType<Taldenix.Agent.Common.UI.Terminal.TerminalView>().FirstOrDefault() is not { } screen) return "";
            screen.SelectAll();
            screen.Copy();
            return copied ?? "";
        }
        // The shell's prompt on the screen: it has started and its output is attached.
        await Pump(() => Screen().Trim().Length > 0);

        window.GetVisualDescendants().OfType<Taldenix.Agent.Common.UI.Terminal.TerminalView>().Single().FocusScreen();
        // $((6*7)) is shell arithmetic. The echoed line shows the typed text unexpanded, so
        // "tty-42" appears only in the command's output.
        window.KeyTextInput("echo tty-$((6*7))");
        window.KeyPress(Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
        await Pump(() => Screen().Contains("tty-42"));
        Assert.Contains("tty-42", Screen());
        window.Close();
    });

    [Fact]
    public async Task RequestUserAsksTheUserOnACardAndClosesTheQuestionWithTheAnswer()
    {
        var question = Guid.NewGuid();
        JsonElement? asked = null;
        // closed completes when the plugin closes the question, which happens after the card is
        // answered.
        var closed = new TaskCompletionSource<HumanQuestionOutcome>();
        var sessions = Sessions(
            ("ReadOpenHumanQuestionsAsync", _ => Task.FromResult<IReadOnlyList<HumanQuestionSnapshot>>([])),
            ("AskHumanAsync", args =>
            {
                // The input the plugin forwards is recorded, and the reply opens the question
                // under the test's fixed id.
                asked = (JsonElement)args[1]!;
                return Task.FromResult(new HumanQuestionResult(ConversationCommandStatus.Accepted, new HumanQuestionSnapshot(question, Session, Guid.NewGuid(),
                    "call-1", "taldenix.questions", asked.Value, null, HumanQuestionState.Open, null, null, DateTimeOffset.UtcNow, null)));
            }),
            ("CloseHumanQuestionAsync", args =>
            {
                closed.TrySetResult((HumanQuestionOutcome)args[1]!);
                return Task.FromResult(new HumanQuestionResult(ConversationCommandStatus.Accepted));
            }));
        AskPrompt? shown = null;
        var prompts = RemoteFake.Of<IPrompts>(("AskAsync", args =>
        {
            shown = (AskPrompt)args[0]!;
            // The card is answered at once with "Later" as the chosen option.
            return Task.FromResult(new AskResult(PromptStatus.Answered, [new PromptAnswer(["Later"], null)]));
        }));
        var loaded = await LoadAsync("taldenix.questions", sessions, prompts);
        var input = JsonElement.Parse("""{"kind":"blocker","decisionMessage":"Deploy now?","choices":["Now","Later"],"recommended":["Later"]}""");

        // Called as a background worker, the tool is refused before it asks the session manager
        // anything.
        var worker = await loaded.Tools["request_user"].ExecuteAsync(input, Call("/", originatingSession: Guid.NewGuid()), CancellationToken.None);
        Assert.True(worker.Failed);
        Assert.Null(asked);

        var result = await loaded.Tools["request_user"].ExecuteAsync(input, Call("/"), CancellationToken.None);
        Assert.Equal($"Question opened. Question id: {question}.", Text(result));
        // The question closes asynchronously after the tool has returned, so the outcome is
        // awaited for up to 10 s.
        var outcome = await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Deploy now?", shown!.Message);
        Assert.Equal(HumanQuestionState.Answered, outcome.State);
        // "Later" is the second of the choices ["Now","Later"], so its display is numbered "2.".
        Assert.Equal("2. Later", outcome.AnswerDisplay);
        Assert.Contains("\"Later\"", outcome.ModelText);
    }

    [Theory]
    [InlineData("""{"decisionMessage":"Deploy now?","choices":["Now","Later"]}""")]
    [InlineData("""{"kind":"blocker","decisionMessage":"Deploy now?","multiple":"yes"}""")]
    public async Task RequestUserAnswersMalformedInputWithTheInputRules(string input)
    {
        var loaded = await LoadAsync("taldenix.questions", Sessions(), RemoteFake.Of<IPrompts>());
        var result = await loaded.Tools["request_user"].ExecuteAsync(JsonElement.Parse(input), Call("/"), CancellationToken.None);
        Assert.True(result.Failed);
        Assert.StartsWith("Expected kind question, blocker or action", Text(result));
    }

    [Fact]
    public async Task MessageToSendsTheMessageFromThisConversationToItsRecipient()
    {
        var recipient = Guid.NewGuid();
        (ConversationCommandSource Source, ConversationMessageRequest Request)? sent = null;
        var sessions = Sessions(("SendMessageAsync", args =>
        {
            // The source and the request are recorded so the sender and recipient can be checked.
            sent = ((ConversationCommandSource)args[0]!, (ConversationMessageRequest)args[1]!);
            return Task.FromResult(new ConversationMessageResult(ConversationCommandStatus.Accepted));
        }));
        var loaded = await LoadAsync("taldenix.session-control", sessions);

        var result = await loaded.Tools["message_to"].ExecuteAsync(JsonElement.Parse($$"""{"recipientId":"{{recipient}}","kind":"question","text":"Done yet?"}"""), Call("/"), CancellationToken.None);
        Assert.False(result.Failed, Text(result));
        // The message's source owner is the calling session.
        Assert.Equal(Session, sent!.Value.Source.Owner.Id);
        Assert.Equal(new ConversationMessageRequest(new ConversationOwner(recipient), ConversationMessageKind.Question, "Done yet?"), sent.Value.Request);

        // Without recipientId the call fails.
        var missing = await loaded.Tools["message_to"].ExecuteAsync(JsonElement.Parse("""{"kind":"reply","text":"hi"}"""), Call("/"), CancellationToken.None);
        Assert.True(missing.Failed);
    }

    [Fact]
    public async Task WorktreeSelectMovesTheSessionButABackgroundWorkerIsRefused()
    {
        // The worktree target is a subfolder of the root that the policy below covers.
        string root = Directory.CreateTempSubdirectory("worktree-").FullName, other = Directory.CreateDirectory(Path.Combine(root, "feature")).FullName;
        (Guid Session, string Path)? selected = null;
        var sessions = Sessions(("SelectSessionWorktreeAsync", args =>
        {
            selected = ((Guid)args[0]!, (string)args[1]!);
            return Task.FromResult(new SessionWorkspaceOutcome(other, [other], "feature", true, null));
        }));
        var loaded = await LoadAsync("taldenix.agentic.worktree", sessions);
        // JsonSerializer.Serialize quotes and escapes the path, so backslashes in Windows paths
        // stay valid JSON.
        var input = JsonElement.Parse($$"""{"action":"select","path":{{JsonSerializer.Serialize(other)}}}""");
        // The operation policy grants ReadWrite over the root, and its data folder lies under the
        // root.
        var policy = new InvocationOperationPolicy([], ExecutionPolicyResolver.Resolve(PermissionMode.ReadWrite, [new FileRoot(root, false)]), root, Path.Combine(root, "data"));

        // Called as a background worker, the call is refused and the session manager is never
        // asked to select a worktree.
        var worker = await loaded.Tools["worktree"].ExecuteAsync(input, Call(root, Guid.NewGuid()) with { OperationPolicy = policy }, CancellationToken.None);
        Assert.True(worker.Failed);
        Assert.Null(selected);

        var result = await loaded.Tools["worktree"].ExecuteAsync(input, Call(root) with { OperationPolicy = policy }, CancellationToken.None);
        Assert.False(result.Failed, Text(result));
        Assert.Equal((Session, other), selected);
        // The reply says the session moves to the worktree when the current turn ends.
        Assert.Contains("moves there when this turn ends", Text(result));
    }
}
