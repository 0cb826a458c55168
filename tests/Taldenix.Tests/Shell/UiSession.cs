using Avalonia;
using Avalonia.Headless;
using Xunit;

namespace Taldenix.Tests.Shell;

/// <summary>One headless Avalonia session for the UI tests; each test dispatches onto its thread.</summary>
public sealed class UiApp : Application
{
    // Templated controls (lists, scroll viewers, buttons) draw nothing without a theme.
    public override void Initialize() => Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<UiApp>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
}

// The UI tests share one headless dispatcher and run apart from the others. The plugin runtime's
// test leaves process-wide state that the headless terminal then misses (not found yet), so it runs
// apart too, after the UI collection.
[CollectionDefinition(UiSession.Collection, DisableParallelization = true)]
public sealed class UiCollection;

[CollectionDefinition(UiSession.RuntimeCollection, DisableParallelization = true)]
public sealed class RuntimeCollection;

internal static class UiSession
{
    public const string Collection = "UI";
    public const string RuntimeCollection = "Plugin runtime";

    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(UiApp)));

    public static Task Run(Func<Task> test) => Session.Value.Dispatch(async () => { await test(); return 0; }, CancellationToken.None);

    public static Task Run(Action test) => Session.Value.Dispatch(test, CancellationToken.None);
}
