using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

/// <summary>Attachment lifetime is this contract; controls returned by providers remain host-owned and observable.</summary>
public enum UiAttachmentStatus
{
    /// <summary>
    /// The declared target has not appeared yet; the attachment stays and waits for it.
    /// </summary>
    WaitingForTarget,
    Staged,
    Ready,
    /// <summary>
    /// Actually shown in its target; a found target alone never reports this.
    /// </summary>
    Mounted,
    /// <summary>
    /// The target was found but cannot take this kind of surface.
    /// </summary>
    UnsupportedTarget,
    Failed
}

/// <summary>Observable outcome for one dynamic target selection; disposing it reverses those host effects.</summary>
public interface IUiAttachment : IPluginRegistration
{
    /// <summary>
    /// Identifies this attachment across snapshots and change events.
    /// </summary>
    Guid Id { get; }

    /// <summary>Current actual status; never infers mounting from a found target.</summary>
    Task<IReadOnlyList<UiAttachmentSnapshot>> GetSnapshotAsync( CancellationToken cancellationToken = default );

    /// <summary>
    /// Wakes the callback on each status change; disposing the returned registration stops it.
    /// </summary>
    ValueTask<IPluginRegistration> SubscribeAsync(
        Func<UiAttachmentChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default );
}
