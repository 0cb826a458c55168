/*
 * Bridges callers on any thread to the UI target catalog by running lookups on the Avalonia UI
 * thread. Resolving a control that is attached but not yet registered registers an anchor for it,
 * which is disposed when the control leaves the visual tree. Queries keep only catalog matches
 * whose controls are attached, and they can exclude targets nested inside a given attachment host
 * or startup envelope. Startup ancestry reports the chain of startup envelopes around a target's
 * control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Components.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>Dispatcher-bridge from the neutral host contract to live UI target identities.</summary>
public sealed class UiTargetResolver(UiTargetCatalog targets) : IUiTargetResolver
{
    /// <summary>
    /// Anchors created by ResolveAsync, keyed by control; used inside the dispatched lambda and the
    /// detach handler.
    /// </summary>
    private readonly Dictionary<Control, UiTargetCatalog.Registration> anchors = new();

    /// <inheritdoc />
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => targets.SubscribeChangesAsync(callback, cancellationToken);

    /// <inheritdoc />
    public Task<UiTargetSnapshot?> ResolveAsync(
        Control control,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(control);
        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An existing registration wins, so a control resolved twice reuses its first anchor
            // instead of registering again.
            if (targets.Resolve(control) is { } existing) return existing;
            if (!control.IsAttachedToVisualTree()) return null;
            // The anchor inherits the scope of the nearest CompositionTarget ancestor when that
            // ancestor is registered, and otherwise gets a scope built from two nulls.
            var scope = (control.FindAncestorOfType<CompositionTarget>() is { } composition
                            ? targets.Resolve(composition)?.Scope
                            : null)
                        ?? new(null, null);
            var anchor = targets.RegisterAnchor(control, scope);
            anchors[control] = anchor;
            // Detaching is the release path for the anchor: the handler unsubscribes itself and
            // disposes the registration.
            control.DetachedFromVisualTree += AnchorLeft;
            return targets.Get(anchor.Id);
        }, DispatcherPriority.Normal, cancellationToken).GetTask();
    }

    private void AnchorLeft(object? sender, VisualTreeAttachmentEventArgs args)
    {
        if (sender is not Control control) return;
        control.DetachedFromVisualTree -= AnchorLeft;
        if (anchors.Remove(control, out var anchor)) anchor.Dispose();
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<UiTargetSnapshot>> QueryAsync(
        UiTargetQuery query,
        Guid? excludedAttachmentId = null,
        CancellationToken cancellationToken = default)
        => QueryCoreAsync(query, excludedAttachmentId, null, cancellationToken);

    internal Task<IReadOnlyList<UiTargetSnapshot>> QueryStartupAsync(
        UiTargetQuery query,
        PluginStartupIdentity identity,
        Guid? excludedAttachmentId,
        CancellationToken cancellationToken)
        => QueryCoreAsync(query, excludedAttachmentId, identity, cancellationToken);

    internal PluginStartupAncestry? StartupAncestry(Guid targetId)
        => targets.ControlOf(targetId) is { } control ? Ancestry(control) : null;

    private Task<IReadOnlyList<UiTargetSnapshot>> QueryCoreAsync(
        UiTargetQuery query,
        Guid? excludedAttachmentId,
        PluginStartupIdentity? excludedStartup,
        CancellationToken cancellationToken)
    {
        // The empty-identity check and freezing run on the calling thread before anything is
        // dispatched.
        if (excludedAttachmentId is Guid attachment && attachment == Guid.Empty)
            throw new ArgumentException("An attachment identity cannot be empty.",
                nameof(excludedAttachmentId));
        var frozen = PluginTargetQuerySyntax.Freeze(query);
        return Dispatcher.UIThread.InvokeAsync<IReadOnlyList<UiTargetSnapshot>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An instance query yields at most one snapshot; a semantic query yields catalog
            // matches in registration order.
            var matches = frozen switch
            {
                SemanticTargets semantic => targets.Query(semantic),
                TargetInstance instance => targets.Get(instance.Id) is { } target ? [target] : [],
                _ => throw new ArgumentException("Unknown target query type.", nameof(query)),
            };
            // Snapshots whose control is gone or detached are dropped, as are those below an
            // excluded attachment host or startup envelope.
            return Array.AsReadOnly(matches.Where(target =>
                targets.ControlOf(target.Id) is { } control
                && control.IsAttachedToVisualTree()
                && !Inside(control, excludedAttachmentId, excludedStartup)).ToArray());
        }, DispatcherPriority.Normal, cancellationToken).GetTask();
    }

    private static bool Inside(Control control, Guid? attachment, PluginStartupIdentity? startup)
    {
        // Either match alone excludes the control; a null attachment or startup turns that check
        // off.
        foreach (var ancestor in control.GetVisualAncestors())
        {
            if (attachment is Guid id && ancestor is AttachmentHost host && host.AttachmentId == id)
                return true;
            if (startup is { } identity
                && ancestor is StartupEnvelope envelope
                && envelope.Identity == identity)
                return true;
        }
        return false;
    }

    private static PluginStartupAncestry? Ancestry(Control control)
    {
        PluginStartupAncestry? result = null;
        // Visual ancestors come nearest first, so reversing them builds the chain from the
        // outermost envelope inward: with outer A around inner B the result is (B, (A, null)),
        // innermost at the head, and no envelope gives null.
        foreach (var envelope in control.GetVisualAncestors().OfType<StartupEnvelope>().Reverse())
            result = new(envelope.Identity, result);
        return result;
    }
}
