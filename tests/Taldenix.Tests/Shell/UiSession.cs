using Avalonia;
using Avalonia.Headless;

namespace Taldenix.Tests.Shell;

/// <summary>One headless Avalonia session for the UI tests; each test dispatches onto its thread.</summary>
public sealed class UiApp : Application
{
    // Templated controls (lists, scroll viewers, buttons, composition targets) draw nothing without a theme: the desktop's own two.
    public override void Initialize()
    {
        Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
        Styles.Add(new Taldenix.Agent.Host.Ui.Themes.ShellTheme());
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<UiApp>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
}

internal static class UiSession
{
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(UiApp)));

    public static Task Run(Func<Task> test) => Session.Value.Dispatch(async () => { await test(); return 0; }, CancellationToken.None);

    public static Task Run(Action test) => Session.Value.Dispatch(test, CancellationToken.None);
}
