using Avalonia;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// The shell's view of the composed services: views take it in their constructors, or find it on
/// the visual tree through <see cref="ContextProperty"/>, which the window and the shell view set
/// and every descendant inherits.
/// </summary>
public sealed partial class ShellContext(IServiceProvider services)
{
    public static readonly AttachedProperty<ShellContext?> ContextProperty =
        AvaloniaProperty.RegisterAttached<ShellContext, AvaloniaObject, ShellContext?>("Context", inherits: true);

    public IServiceProvider Services { get; } = services ?? throw new ArgumentNullException(nameof(services));

    /// <summary>Which sheet is open over the shell.</summary>
    public OverlayState Overlays => Get<OverlayState>();

    /// <summary>A composed service; a missing registration is a composition fault and throws.</summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A composed service registered under a key, such as a dock's placement.</summary>
    public T Get<T>(string key) where T : notnull => Services.GetRequiredKeyedService<T>(key);

    /// <summary>The context the visual inherits; a visual outside the shell has none and throws.</summary>
    public static ShellContext Of(AvaloniaObject visual)
    {
        ArgumentNullException.ThrowIfNull(visual);
        return visual.GetValue(ContextProperty)
            ?? throw new InvalidOperationException("The visual is not inside the shell.");
    }
}
