using Avalonia;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Host.Ui.Components.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>The one UI presenter: materializes composition slots as
/// components and publishes each live adornment target beside the composer,
/// removing it as soon as the reconciled tree disposes it.</summary>
internal sealed class CompositionTargets(UiTargetCatalog catalog) : ICompositionPresenter {
    /// <summary>
    /// Keyed by target instance; holds the catalog registration each live target currently owns, so
    /// Remove and property changes can dispose or revise it.
    /// </summary>
    private readonly Dictionary<CompositionTarget, UiTargetCatalog.Registration> registered = new();

    /// <summary>Installs this instance as the composition presenter.</summary>
    internal void Install() => CompositionTarget.Presenter = this;

    /// <summary>Materializes a slot as an inline slot component at the matching
    /// presentation.</summary>
    public Control CreateSlot(CompositionTarget target, CompositionSlot slot)
        => new InlineSlot(target, slot switch {
            CompositionSlot.Before => SurfacePresentation.Before,
            CompositionSlot.After => SurfacePresentation.After,
            CompositionSlot.InsideStart => SurfacePresentation.InsideStart,
            _ => SurfacePresentation.InsideEnd,
        });

    /// <summary>Publish a live target, revising its registration when its properties change.</summary>
    public void Add(CompositionTarget target) {
        // Registers before subscribing, so Changed always finds an entry for this target once it
        // starts firing.
        Register(target);
        target.PropertyChanged += Changed;
    }

    /// <summary>Withdraw a target the reconciled tree disposed.</summary>
    public void Remove(CompositionTarget target) {
        // Unsubscribes first so a late property change cannot re-register a target that is being
        // withdrawn; a target never added is a no-op.
        target.PropertyChanged -= Changed;
        if (registered.Remove(target, out var registration)) registration.Dispose();
    }

    /// <summary>
    /// Each registration gets a fresh Guid; overwriting the entry assumes any previous registration
    /// for this target was already disposed.
    /// </summary>
    private void Register(CompositionTarget target) => registered[target] = catalog.Register(
        UiTargetCatalog.Describe(Guid.NewGuid(), target.TargetName, target.Tags,
            target.Scope, composition: true), target);

    private void Changed(object? sender, AvaloniaPropertyChangedEventArgs args) {
        // Ignores changes from targets that were removed or never registered.
        if (sender is not CompositionTarget target || !registered.TryGetValue(target, out var registration)) return;
        // A scope change cannot be revised in place: the old registration is disposed and a new
        // one with a new id replaces it.
        if (args.Property == CompositionTarget.ScopeProperty) {
            registration.Dispose();
            Register(target);
        } else if (args.Property == CompositionTarget.TargetNameProperty
                   || args.Property == CompositionTarget.TagsProperty)
            registration.Update(UiTargetCatalog.Describe(registration.Id, target.TargetName,
                target.Tags, target.Scope, composition: true));
    }
}
