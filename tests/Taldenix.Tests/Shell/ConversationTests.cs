using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Links;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Components.Chat;
using Taldenix.Agent.Host.Ui.Components.Links;
using Taldenix.Agent.Host.Ui.Components.Shell;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Tests.Remote;
using Taldenix.Tests.Sessions;
using Xunit;

namespace Taldenix.Tests.Shell;

/// <summary>
/// The conversation surface (ConversationPlugin's "conversation") over the desktop's composition: the sessions
/// role, whose provider (114) is not built yet, is a recording fake, and its relay is fed as that role feeds it.
/// </summary>
public sealed class ConversationTests
{
    private sealed record Harness(ShellWindow Window, SessionsRelay Relay, List<string> Calls, Project Project, SessionSnapshot Session)
    {
        public TextBox Prompt => Window.Window.GetVisualDescendants().OfType<TextBox>().Single(box => box.Classes.Contains("composer-prompt"));

        public async Task SubmitAsync(string text)
        {
            Prompt.Focus();
            Prompt.Text = text;
            Window.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await Window.SettleAsync();
        }

        public void Publish(params ChatMessage[] messages) => Relay.PublishComplete(
            new SessionsNavigation([new ProjectRoster(Project, [new SessionRowView(Session.Id, Project.Id, Session.Title, true, Session, new SessionAttention(false, false, false))], [], Attention.None, false)],
                Project.Id, Session.Id, null, null),
            [new ConversationSnapshot(Session, SessionStatus.Ready, null, false, messages, "", "", "", SessionStatisticsSnapshot.Unavailable, default, false,
                [], new ModelChoice("c", "p", "m", "Model"), null, null, true, true, [Project.WorkingDirectory], [], [], "")]);
    }

    private static async Task<Harness> OpenAsync(Action<IServiceCollection>? replace = null, params (string, Func<object?[], object?>)[] answers)
    {
        var calls = new List<string>();
        var window = await PluginSurfaces.OpenAsync<ConversationSurface>(RemoteFake.Of<ICoreSessions>([
            ("SendPromptAsync", args => { calls.Add("send " + ((PromptInput)args[1]!).Text); return Task.FromResult(Guid.NewGuid()); }),
            ("ArchiveSessionAsync", _ => { calls.Add("archive"); return Task.CompletedTask; }),
            ("ClearQueueAsync", _ => { calls.Add("clear"); return Task.CompletedTask; }),
            ("CreateSessionAsync", _ => { calls.Add("new"); return Task.FromResult<SessionSnapshot>(null!); }), .. answers]),
            (provider, context) =>
            {
                var indexes = new WorkspaceFileIndexes(context, provider.GetRequiredService<FileOpenerRegistry>());
                return [new SurfaceMount(), new ConversationViews(), indexes, new TranscriptFileLinks(indexes, provider.GetRequiredService<FileLinkOpener>(), context.Notifications)];
            }, replace);
        var (project, session) = PluginSurfaces.Pears();
        var harness = new Harness(window, window.Provider.GetRequiredService<SessionsRelay>(), calls, project, session);
        harness.Publish();
        await harness.Window.SettleAsync();
        return harness;
    }

    /// <summary>A prompt typed in the composer and sent with Enter reaches the sessions role; the answer it publishes shows in the transcript.</summary>
    [Fact]
    public Task A_prompt_sent_from_the_composer_is_answered_in_the_transcript() => UiSession.Run(async () =>
    {
        var harness = await OpenAsync();
        await using var _ = harness.Window;

        await harness.SubmitAsync("What is six times seven?");
        Assert.Equal(["send What is six times seven?"], harness.Calls);
        Assert.Equal("", harness.Prompt.Text);

        harness.Publish(new ChatMessage("user", "What is six times seven?", Guid.NewGuid()), new ChatMessage("assistant", "It is 42.", Guid.NewGuid()));
        await harness.Window.SettleAsync(() => harness.Window.Shown().Contains("It is 42."));
        Assert.Contains("It is 42.", harness.Window.Shown());
    });

    /// <summary>
    /// Over the real sessions package: the conversation dock (CoreDockView, as the shell places it) shows the
    /// selected session; a prompt typed in its composer and sent with Enter runs on the stand-in model, the
    /// answer (the stand-in echoes the prompt) is stored in the session's transcript, and the dock's transcript view shows both.
    /// </summary>
    [Fact]
    public Task A_prompt_from_the_dock_composer_is_answered_by_the_sessions_package() => UiSession.Run(async () =>
    {
        var (bootstrap, window, send) = await DockAsync();
        await using var _ = bootstrap;

        const string asked = "Are the pears ripe yet?";
        send(asked);
        var answer = await bootstrap.TranscriptEntryAsync(new ConversationOwner(bootstrap.Session.Id), entry => entry.Role != "user");
        // The dock's transcript view shows the prompt and the answer, each in its row (the markdown view writes its text as inlines).
        string? Row(string role) => window.GetVisualDescendants().OfType<Border>().Where(row => row.Classes.Contains("transcript-message") && row.Classes.Contains(role))
            .SelectMany(row => row.GetVisualDescendants().OfType<TextBlock>()).Select(block => string.IsNullOrEmpty(block.Text) ? block.Inlines?.Text : block.Text)
            .FirstOrDefault(text => text == asked);
        await Pump(() => Row("user") is not null && Row("assistant") is not null, 30);
        var shown = (Row("user"), Row("assistant"));
        window.Close();
        Assert.Equal(asked, answer.Text);
        Assert.Equal((asked, asked), shown);
    });

    /// <summary>/new typed in the dock's composer over the real sessions package makes a new session in the project and opens it.</summary>
    [Fact]
    public Task New_from_the_dock_composer_opens_a_new_session_of_the_sessions_package() => UiSession.Run(async () =>
    {
        var (bootstrap, window, send) = await DockAsync();
        await using var _ = bootstrap;
        var view = bootstrap.Provider.GetRequiredService<ISessionsView>();

        send("/new");
        await Pump(() => view.Navigation.SelectedSessionId is { } id && id != bootstrap.Session.Id && view.Selected is not null, 60);
        var listed = await bootstrap.Sessions.ListSessionsAsync(bootstrap.Project.Id).WaitAsync(TimeSpan.FromSeconds(30));
        window.Close();
        Assert.NotEqual(bootstrap.Session.Id, view.Navigation.SelectedSessionId);
        Assert.Equal(view.Navigation.SelectedSessionId, view.Selected?.Id);
        Assert.Contains(listed, session => session.Id == view.Navigation.SelectedSessionId);
    });

    /// <summary>
    /// /compact typed in the dock's composer over the sessions package: after a short answer there is nothing to compact and
    /// the dock says so; after an answered tool call the listing's old output is shortened, the notice stored in the transcript
    /// and shown in the dock.
    /// </summary>
    [Fact]
    public Task Compact_from_the_dock_composer_compacts_the_answered_conversation() => UiSession.Run(async () =>
    {
        var (bootstrap, window, send) = await DockAsync("taldenix.agentic.file-operations");
        await using var _ = bootstrap;
        var owner = new ConversationOwner(bootstrap.Session.Id);
        bool Shown(string text) => window.GetVisualDescendants().OfType<TextBlock>().Any(block => block.Text == text);
        async Task CompactAnsweredAsync(string prompt, Func<TranscriptEntry, bool> answer)
        {
            send(prompt);
            await bootstrap.TranscriptEntryAsync(owner, answer);
            await Pump(() => bootstrap.Provider.GetRequiredService<ISessionsView>().Selected is { Busy: false, Status: SessionStatus.Ready }, 30);
            send("/compact");
        }
        await CompactAnsweredAsync("remember the parser", entry => entry.Role == "assistant");
        await Pump(() => Shown("There is no model context to compact."), 30);
        var told = Shown("There is no model context to compact.");
        // A listing longer than the 2000 characters compaction keeps of an old tool output.
        foreach (var pear in Enumerable.Range(1, 120))
            File.WriteAllText(Path.Combine(bootstrap.Project.WorkingDirectory, $"pear-{pear:D3}-with-a-long-name.txt"), "");
        await CompactAnsweredAsync("""call ls {"path":"."}""", entry => entry.Role == "assistant" && entry.Text.StartsWith("tool result"));
        var compacted = await bootstrap.TranscriptEntryAsync(owner, entry => entry.Role == "compaction");
        await Pump(() => Shown("Context compacted"), 30);
        var shown = Shown("Context compacted");
        window.Close();
        Assert.True(told);
        Assert.Equal("Removed 1 old tool outputs from context.", compacted.Text);
        Assert.True(shown);
    });

    /// <summary>Edit on an answered prompt's transcript row forks the session there and opens the fork with the prompt's text in its composer; the edited prompt is answered in the fork.</summary>
    [Fact]
    public Task An_answered_prompt_is_edited_from_its_transcript_row_into_a_fork() => UiSession.Run(async () =>
    {
        var (bootstrap, window, send) = await DockAsync();
        await using var _ = bootstrap;
        var view = bootstrap.Provider.GetRequiredService<ISessionsView>();
        send("parse the header");
        await Pump(() => Buttons(window, "user", "Edit").Any(), 60);
        Buttons(window, "user", "Edit").Single().RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        string? Composed() => window.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(box => box.Classes.Contains("composer-prompt"))?.Text;
        await Pump(() => view.Selected?.Id != bootstrap.Session.Id && Composed() == "parse the header", 60);
        var fork = new ConversationOwner(view.Selected!.Id);
        send("parse the footer");
        var answer = await bootstrap.TranscriptEntryAsync(fork, entry => entry.Role != "user");
        window.Close();
        Assert.Equal("parse the footer", answer.Text);
    });

    /// <summary>A prompt sent while a turn runs waits in the transcript's queue, where Edit edits it in place; it runs with the new text after the running one.</summary>
    [Fact]
    public Task A_queued_prompt_is_edited_in_place_and_runs_with_the_new_text() => UiSession.Run(async () =>
    {
        var (bootstrap, window, send) = await DockAsync();
        await using var _ = bootstrap;
        var view = bootstrap.Provider.GetRequiredService<ISessionsView>();
        bootstrap.Server.Pace = TimeSpan.FromMilliseconds(300);
        send("one two three four five six seven eight nine ten");
        await Pump(() => view.Selected?.Busy == true, 30);
        send("second");
        await Pump(() => Buttons(window, "queued", "Edit").Any(), 30);
        Buttons(window, "queued", "Edit").Single().RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        TextBox? Editor() => window.GetVisualDescendants().OfType<Border>().Where(row => row.Classes.Contains("queued")).SelectMany(row => row.GetVisualDescendants().OfType<TextBox>()).FirstOrDefault();
        await Pump(() => Editor() is not null, 30);
        Editor()!.Text = "second, edited";
        Buttons(window, "queued", "Save").Single().RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var owner = new ConversationOwner(bootstrap.Session.Id);
        var edited = await bootstrap.TranscriptEntryAsync(owner, entry => entry.Role != "user" && entry.Text == "second, edited");
        var first = await bootstrap.TranscriptEntryAsync(owner, entry => entry.Role != "user" && entry.Text.StartsWith("one"));
        window.Close();
        Assert.True(first.Sequence < edited.Sequence);
    });

    /// <summary>The buttons of the shown transcript rows of a role (user, queued) with the label.</summary>
    private static Button[] Buttons(Window window, string role, string label) => [.. window.GetVisualDescendants().OfType<Border>()
        .Where(row => row.Classes.Contains("transcript-message") && row.Classes.Contains(role) && row.IsEffectivelyVisible)
        .SelectMany(row => row.GetVisualDescendants().OfType<Button>()).Where(button => Equals(button.Content, label))];

    /// <summary>The real sessions package with the conversation dock mounted and its session selected; sends text from the dock's composer with Enter.</summary>
    private static async Task<(SessionsBootstrap, Window, Action<string>)> DockAsync(params string[] features)
    {
        Window window = null!;
        var starting = SessionsBootstrap.StartAsync(false, provider =>
        {
            var shell = provider.GetRequiredService<ShellContext>();
            window = new Window { Width = 1000, Height = 800, Content = new CoreDockView(shell, ConversationRole.Id) };
            window.SetValue(ShellContext.ContextProperty, shell);
            window.Show();
        }, ["com.dortevel.agent.markdown-view", .. features]);
        await Pump(() => starting.IsCompleted, 180);
        var bootstrap = await starting;
        await bootstrap.Sessions.SelectSessionAsync(bootstrap.Session.Id).WaitAsync(TimeSpan.FromSeconds(30));
        TextBox? Prompt() => window.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(box => box.Classes.Contains("composer-prompt") && box.IsEffectivelyEnabled
            && box.GetVisualAncestors().All(view => view.Opacity > 0));
        await Pump(() => Prompt() is not null && bootstrap.Provider.GetRequiredService<ISessionsView>().IsAvailable, 30);
        return (bootstrap, window, text =>
        {
            Prompt()!.Focus();
            Prompt()!.Text = text;
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        });
    }

    /// <summary>Runs the dispatcher until the condition holds or the seconds pass.</summary>
    private static async Task Pump(Func<bool> until, int seconds)
    {
        for (var waited = 0; !until() && waited < seconds * 1000; waited += 20)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// The composer's built-in slash commands: /help lists them, /archive, /clear and /new reach the sessions role,
    /// a refused /clear all says why, and an unknown command stays in the box with a hint.
    /// </summary>
    [Fact]
    public Task Slash_commands_run_in_the_composer() => UiSession.Run(async () =>
    {
        var harness = await OpenAsync(null, ("ClearSessionAsync", _ => Task.FromResult(new SessionClearResult(false, "taldenix.goals is not running", null!))));
        await using var _ = harness.Window;

        await harness.SubmitAsync("/help");
        Assert.Contains(harness.Window.Shown(), text => text.Contains("/compact  Summarise the conversation"));
        await harness.SubmitAsync("/archive");
        await harness.SubmitAsync("/clear");
        await harness.SubmitAsync("/new");
        Assert.Equal(["archive", "clear", "new"], harness.Calls);
        await harness.SubmitAsync("/clear all");
        Assert.Contains(harness.Window.Shown(), text => text.Contains("taldenix.goals is not running"));

        await harness.SubmitAsync("/prune");
        Assert.Equal("/prune", harness.Prompt.Text);
        Assert.Contains(harness.Window.Shown(), text => text.Contains("/prune is not a command"));
        Assert.Equal(3, harness.Calls.Count);
    });

    /// <summary>The slash menu follows the draft as it is typed: "/" lists the commands, "/ne" only /new, an emptied box none.</summary>
    [Fact]
    public Task The_command_list_follows_the_typed_draft() => UiSession.Run(async () =>
    {
        var harness = await OpenAsync();
        await using var _ = harness.Window;
        string[] Listed() => harness.Window.Window.GetVisualDescendants().OfType<TextBlock>()
            .Where(block => block.Classes.Contains("command-name") && block.IsEffectivelyVisible).Select(block => block.Text!).ToArray();

        harness.Prompt.Focus();
        harness.Window.Window.KeyTextInput("/");
        await harness.Window.SettleAsync(() => Listed().Length > 1);
        Assert.Contains("/help", Listed());
        harness.Window.Window.KeyTextInput("ne");
        await harness.Window.SettleAsync(() => Listed().Length == 1);
        Assert.Equal(["/new"], Listed());
        for (var i = 0; i < 3; i++) harness.Window.Window.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        await harness.Window.SettleAsync(() => Listed().Length == 0);
        Assert.Equal("", harness.Prompt.Text);
        Assert.Empty(Listed());
    });

    /// <summary>
    /// /export saves the selected conversation as markdown where the save dialog points; a /compact that the
    /// sessions role turns down shows its reason in the conversation.
    /// </summary>
    [Fact]
    public Task Export_saves_the_conversation_as_markdown_and_a_refused_compact_is_told() => UiSession.Run(async () =>
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("export-").FullName, "pears.md");
        var harness = await OpenAsync(services => services.AddSingleton(RemoteFake.Of<IFilePicker>(("PickSaveAsync", _ => Task.FromResult<string?>(file)))),
            ("ReadAllMessagesAsync", _ => Task.FromResult<IReadOnlyList<ChatMessage>>(
                [new ChatMessage("user", "Are the pears ripe?", Guid.NewGuid()), new ChatMessage("assistant", "Not yet.", Guid.NewGuid())])),
            ("CompactAsync", _ => Task.FromResult(new SessionCompactionResult(SessionCompactionStatus.Busy, null, null, "A turn is still running."))));
        await using var _ = harness.Window;

        await harness.SubmitAsync("/export");
        await harness.Window.SettleAsync(() => File.Exists(file));
        var saved = File.ReadAllText(file);
        Assert.StartsWith("# Pears", saved);
        var asked = saved.IndexOf("Are the pears ripe?", StringComparison.Ordinal);
        Assert.True(asked > 0 && saved.IndexOf("Not yet.", StringComparison.Ordinal) > asked, saved);

        await harness.SubmitAsync("/compact");
        await harness.Window.SettleAsync(() => harness.Window.Shown().Contains("A turn is still running."));
        Assert.Contains("A turn is still running.", harness.Window.Shown());
    });
}

/// <summary>
/// A core plugin's surface as the host mounts it (PluginViewActivator: the plugin's private services, then the
/// desktop's), over the program's composition with the sessions role (114, not built yet) replaced by a fake.
/// </summary>
internal static class PluginSurfaces
{
    public static async Task<ShellWindow> OpenAsync<TSurface>(ICoreSessions sessions, Func<IServiceProvider, PluginContext, object[]> privates,
        Action<IServiceCollection>? replace = null)
        where TSurface : AgentSurface
    {
        var provider = DesktopStartTests.Compose(services => { services.AddSingleton(sessions); replace?.Invoke(services); });
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        var context = ContextOf(provider);
        var surface = ActivatorUtilities.CreateInstance<TSurface>(provider, privates(provider, context));
        surface.PluginContext = context;
        var shell = provider.GetRequiredService<ShellContext>();
        var layer = provider.GetRequiredService<ModalLayer>();
        var window = new Window { Width = 1000, Height = 800, Content = new Panel { Children = { surface, layer } } };
        layer.Attach(window);
        window.SetValue(ShellContext.ContextProperty, shell);
        window.Show();
        return new ShellWindow { Provider = provider, Shell = shell, Window = window };
    }

    /// <summary>A project with one conversation in it.</summary>
    public static (Project, SessionSnapshot) Pears()
    {
        var project = new Project(Guid.NewGuid(), "Orchard", Directory.CreateTempSubdirectory("orchard-").FullName);
        return (project, new SessionSnapshot(Guid.NewGuid(), project.Id, "Pears", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, false, null!,
            [project.WorkingDirectory], null!, false, true, null!, null!, null!, null!));
    }

    /// <summary>The plugin context the host hands a core plugin, over the desktop's services.</summary>
    private static PluginContext ContextOf(IServiceProvider host)
    {
        var constructor = typeof(PluginContext).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single();
        return (PluginContext)constructor.Invoke([.. constructor.GetParameters().Select(parameter => parameter.Name switch
        {
            "plugin" => new PluginDescriptor("core", "Core", "1.0.0", ""),
            "generationId" => Guid.NewGuid(),
            "packageDirectory" => AppContext.BaseDirectory,
            "hostServices" => host,
            // The markdown renderer is a plugin of its own (markdown-view), not loaded here: messages show as their plain text.
            "ui" => RemoteFake.Of<IPluginUi>(("CreateMarkdownView", _ => PlainMarkdown())),
            _ => RemoteFake.Default(parameter.ParameterType),
        })]);
    }

    private static IMarkdownView PlainMarkdown()
    {
        var block = new TextBlock();
        return RemoteFake.Of<IMarkdownView>(("get_Control", _ => block), ("get_Text", _ => block.Text), ("set_Text", args => block.Text = (string?)args[0]));
    }
}
