/*
 * Immutable snapshot and notification records that describe targets, attachments and their status
 * changes for the UI client.
 */
using Taldenix.Agent.Common.UI.Composition;

namespace Taldenix.Agent.Plugin;

public sealed record UiTargetSnapshot(
    Guid Id,
    string Name,
    IReadOnlyList<string> Tags,
    SurfaceScopeContext Scope,
    IReadOnlyList<SurfacePresentation> Presentations);

/// <summary>
/// TargetId and InstanceId are nullable, and Diagnostic defaults to null.
/// </summary>
public sealed record UiAttachmentSnapshot(
    Guid Id,
    Guid? TargetId,
    Guid? InstanceId,
    UiAttachmentStatus Status,
    string? Diagnostic = null);

/// <summary>
/// Carries only the attachment id, not the changed state.
/// </summary>
public sealed record UiAttachmentChanged(Guid AttachmentId);

public sealed record ShellLoaded;
