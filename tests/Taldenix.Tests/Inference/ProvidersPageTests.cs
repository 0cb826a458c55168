using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Taldenix.Inference.Common.Setup;
using Taldenix.Stubs.LlmApi;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Inference;

public sealed class ProvidersPageTests
{
    /// <summary>
    /// The bundled core.inference package (plugins/inference-1.0.0.0) is loaded by the program's own composition; its
    /// Providers surface, made as the shell makes it, lists no connection, adds an OpenAI API-key connection through the
    /// Add connection sheet and its settings editor (endpoint pointed at the stand-in API), and then lists it.
    /// </summary>
    [Fact]
    public Task The_providers_page_adds_a_connection_and_lists_it() => UiSession.Run(async () =>
    {
        await using var server = new LlmApiStandIn();
        await using var page = await ShowAsync();
        var window = page.Window;
        await Until(window, () => Texts(window).Contains("No connections configured."));
        Click(Named<Button>(window, "Add connection"));
        await Until(window, () => Buttons(window).Any(button => AutomationProperties.GetName(button) == "OpenAI API Key"));
        Click(Buttons(window).First(button => AutomationProperties.GetName(button) == "OpenAI API Key"));
        await Until(window, () => Boxes(window).Any(box => AutomationProperties.GetName(box) == "Endpoint"));
        Boxes(window).Single(box => AutomationProperties.GetName(box) == "Endpoint").Text = server.BaseUrl;
        Boxes(window).Single(box => AutomationProperties.GetName(box) == "API key").Text = "sk-stand-in";
        Boxes(window).Single(box => AutomationProperties.GetName(box) == "Name").Text = "Stand-in API";
        Dispatcher.UIThread.RunJobs();
        for (var step = 0; step < 5 && Buttons(window).FirstOrDefault(button => (button.Content as string) == "Next" && button.IsEffectivelyVisible) is { } next; step++)
        {
            Click(next);
            Dispatcher.UIThread.RunJobs();
        }
        // The model step lists the stand-in's models; the test chooses its model.
        var model = window.GetVisualDescendants().OfType<AutoCompleteBox>().Single(box => AutomationProperties.GetName(box) == "Model");
        await Until(window, () => model.ItemsSource?.OfType<SetupChoice>().Any(choice => choice.Value == server.Model) == true);
        model.SelectedItem = model.ItemsSource!.OfType<SetupChoice>().First(choice => choice.Value == server.Model);
        Dispatcher.UIThread.RunJobs();
        var add = Buttons(window).Last(button => (button.Content as string) == "Add connection");
        await Until(window, () => add.IsEffectivelyVisible && add.IsEnabled);
        Click(add);

        await Until(window, () => Texts(window).Contains("Stand-in API"));
    });

    /// <summary>
    /// The same sheet as a user drives it, by clicks and typed keys: the endpoint and a key typed, the model picked with a
    /// click on its item in the list, a test prompt sent from the sheet; the saved connection reads the typed key (Ready,
    /// listing the stand-in's model, which it was asked for with that key).
    /// </summary>
    [Fact]
    public Task A_connection_typed_and_picked_in_the_sheet_is_ready() => UiSession.Run(async () =>
    {
        await using var server = new LlmApiStandIn();
        await using var page = await ShowAsync();
        var window = page.Window;
        await Until(window, () => Texts(window).Contains("No connections configured."));
        Tap(Named<Button>(window, "Add connection"));
        await Until(window, () => Buttons(window).Any(button => AutomationProperties.GetName(button) == "OpenAI API Key"));
        Tap(Buttons(window).First(button => AutomationProperties.GetName(button) == "OpenAI API Key"));
        await Until(window, () => Boxes(window).Any(box => AutomationProperties.GetName(box) == "Endpoint"));
        Tap(Boxes(window).Single(box => AutomationProperties.GetName(box) == "Endpoint"));
        window.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.Control);
        TypeText(window, server.BaseUrl);
        Tap(Boxes(window).Single(box => AutomationProperties.GetName(box) == "API key"));
        TypeText(window, "sk-typed");
        Tap(Buttons(window).Single(button => (button.Content as string) == "Next" && button.IsEffectivelyVisible));

        var model = window.GetVisualDescendants().OfType<AutoCompleteBox>().Single(box => AutomationProperties.GetName(box) == "Model");
        await Until(window, () => model.IsEffectivelyVisible && model.ItemsSource?.OfType<SetupChoice>().Any() == true);
        Tap(model);
        TypeText(window, "s");
        ListBoxItem? item = null;
        await Until(window, () => (item = model.GetVisualDescendants().OfType<Popup>().Single().Child?.GetVisualDescendants()
            .OfType<ListBoxItem>().FirstOrDefault(shown => shown.IsEffectivelyVisible)) is not null);
        Tap(item!);
        var test = Buttons(window).Single(button => (button.Content as string) == "Send a test prompt");
        await Until(window, () => model.Text == server.Model && test.IsEnabled);
        Tap(test);
        await Until(window, () => server.Requests.Any(request => request.Request == "POST /v1/responses"));
        var add = Buttons(window).Last(button => (button.Content as string) == "Add connection");
        await Until(window, () => add.IsEnabled);
        Tap(add);

        await Until(window, () => Texts(window).Contains("Ready"));
        Assert.All(server.Requests, request => Assert.Equal("Bearer sk-typed", request.Authorization));
    });

    /// <summary>The Providers surface of the bundled core.inference package, loaded by the program's own composition and made as the shell makes it, in a shown window.</summary>
    private static async Task<Page> ShowAsync()
    {
        PathRules.Use(SdkPlatform.CreatePathRules());
        var provider = DesktopStartTests.Compose();
        // What the program's start prepares before it loads plugins (Program.InitializeHostAsync).
        await provider.GetRequiredService<CoreSettings>().InitializeAsync();
        await provider.GetRequiredService<DriverStore>().InitializeAsync();
        await provider.GetRequiredService<PluginJournal>().InitializeAsync();
        var candidate = new CandidateKey(InferenceRole.BundledPluginId, "1.0.0.0",
            Path.Combine(AppContext.BaseDirectory, "plugins", InferenceRole.PackageDirectory("1.0.0.0")));
        var factory = provider.GetRequiredService<PluginGenerationFactory>();
        var prepared = await factory.InspectCandidateAsync(candidate);
        var activation = await provider.GetRequiredService<PluginGenerationExecutor>().PrepareAsync(factory, prepared, CancellationToken.None);
        Assert.NotNull(await activation.InitializeAsync(retry: true, CancellationToken.None));
        await activation.CompleteEvidenceAsync();

        var shell = provider.GetRequiredService<ShellContext>();
        var surfaceType = System.Runtime.Loader.AssemblyLoadContext.All.SelectMany(context => context.Assemblies)
            .Single(assembly => assembly.GetName().Name == "Taldenix.Agent.Host.Inference")
            .GetType("Taldenix.Agent.Host.Inference.Settings.ProvidersSurface", throwOnError: true)!;
        var surface = (AgentSurface)shell.Get<PluginViewActivator>().Create(surfaceType);
        var root = new Grid();
        root.Children.Add(surface);
        root.Children.Add(shell.Get<ModalLayer>());
        var window = new Window { Content = root, Width = 1200, Height = 900 };
        // The program's theme: dialogs place their content through the CompositionTarget template it carries.
        window.Styles.Add(new Taldenix.Agent.Common.UI.Themes.CommonTheme());
        window.Show();

        return new Page(window, provider, activation);
    }

    private sealed record Page(Window Window, IAsyncDisposable Provider, IAsyncDisposable Activation) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            Window.Close();
            await Activation.DisposeAsync();
            await Provider.DisposeAsync();
        }
    }

    private static async Task Until(Window window, Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.True(condition(), string.Join(" | ", Texts(window)));
    }

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>A left click at the middle of a control, in the window (or drop-down) that shows it.</summary>
    private static void Tap(Control control)
    {
        var top = TopLevel.GetTopLevel(control)!;
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(at, MouseButton.Left);
        top.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Typed a key at a time, as each keystroke reaches the focused box.</summary>
    private static void TypeText(Window window, string text)
    {
        foreach (var letter in text)
        {
            window.KeyTextInput(letter.ToString());
            Dispatcher.UIThread.RunJobs();
        }
    }

    private static IEnumerable<Button> Buttons(Window window) => window.GetVisualDescendants().OfType<Button>();

    private static IEnumerable<TextBox> Boxes(Window window) => window.GetVisualDescendants().OfType<TextBox>();

    private static T Named<T>(Window window, string name) where T : Control =>
        window.GetVisualDescendants().OfType<T>().First(control => control.Name == name || (control as Button)?.Content as string == name);

    private static HashSet<string> Texts(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text ?? string.Empty).ToHashSet();
}
