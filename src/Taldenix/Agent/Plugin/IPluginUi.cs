using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Reports what appears in the main area and the surfaces beside and inside ordinary host
/// regions, together with the confirm dialog the host opens for a plugin on request.
/// The surface refers to a declared identifier rather than a captured control.
/// Other host presentations are not part of this interface.
/// </summary>
public interface IPluginUi
{
    /// <summary>True once the host window exists, so <see cref="ShowSheetAsync"/> will open rather than wait forever.</summary>
    Task<bool> IsShellLoadedAsync( CancellationToken cancellationToken = default );

    /// <summary>
    /// Wakes the callback each time the host window appears, or straight away when it already has, disposing the
    /// registration stops it being woken. A surface registered after then appears only with the next one, so a plugin
    /// that mounts at window time should registered both here and before it finishes initialising.
    /// </summary>
    ValueTask<IPluginRegistration> SubscribeShellLoadedAsync(
        Func<ShellLoaded, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default );

    /// <summary>Publishes the view and the surface it fills; disposing removes it and every attachment then.</summary>
    ValueTask<IPluginRegistration> RegisterAsync<TSurface>(
        string surfaceId, CancellationToken cancellationToken = default )
        where TSurface : AgentSurface;

    /// <summary>Resolves exactly the host-owned target named by a LiveControl instance.</summary>
    Task<UiTargetSnapshot> ResolveTargetAsync( Control control, CancellationToken cancellationToken = default );

    /// <summary>Queries host-owned targets by declared approved identifier.</summary>
    Task<IReadOnlyList<UiTargetSnapshot>> QueryTargetsAsync( UiTargetQuery query,
        CancellationToken cancellationToken = default );

    /// <summary>Stages or presents the registered surface at its declared target.</summary>
    ValueTask<IUiAttachment> AttachAsync( string ruleId, SurfaceAttachmentRequest request,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Reveals the host's own prompt queue, scrolled to where a prompt card is, as if pressing the posting gutter did. Nothing
    /// opens before the transcript when it has nothing standing above the end to scroll to; anything else shows and the queue
    /// scrolls, and takes focus only when it had already fitted whole before now. A standing ask beside the transcript is that
    /// posting gutter's looker-on, not a queued prompt; the host hides that too while something else has the room.
    /// </summary>
    Task RevealPromptsAsync( CancellationToken cancellationToken = default );

    /// <summary>True when the host can actually draw markdown; built from host types only, so it runs whether or not markdown-view loaded.</summary>
    bool IsMarkdownViewAvailable();

    /// <summary>
    /// The host's markdown view built from host types only, safe to place whether or not markdown-view loaded. Stand it in
    /// where content lands now and tell it to take that place as its own once <c>SubscribeMarkdownViewChangesAsync</c> wakes
    /// you; until then content set here shows nowhere, because a view another plugin owns cannot be moved out of that plugin.
    /// </summary>
    IMarkdownView CreateMarkdownView();

    /// <summary>
    /// Seeded once, wakes when markdown-view arrives or leaves, after which holding false again means never coming. Disposing
    /// the registration stops it being woken.
    /// </summary>
    ValueTask<IPluginRegistration> SubscribeMarkdownViewChangesAsync(
        Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default );

    /// <summary>
    /// Opens a sheet in the host window; it waits until the window exists, so check
    /// IsShellLoadedAsync first when that may never happen.
    /// </summary>
    ValueTask<ISheet> ShowSheetAsync( SheetRequest request, CancellationToken cancellationToken = default );

    /// <summary>
    /// Asks the host to open its confirm dialog for this plugin and reports whether the person
    /// agreed.
    /// </summary>
    Task<bool> ConfirmAsync( ConfirmationRequest request, CancellationToken cancellationToken = default );
}
