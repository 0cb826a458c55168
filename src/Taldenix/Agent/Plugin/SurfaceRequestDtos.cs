/*
 * Request records that describe how a surface is attached to a target found through a
 * UiTargetQuery.
 */
using System.Text.Json;
using Taldenix.Agent.Common.UI.Composition;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Query that matches a target by its exact id.
/// </summary>
public sealed record TargetInstance(Guid Id) : UiTargetQuery;

/// <summary>
/// Scope and Arguments are null when the caller omits them.
/// </summary>
public sealed record SurfaceAttachmentRequest(
    string SurfaceId,
    UiTargetQuery Target,
    SurfacePresentation Presentation,
    SurfaceTrigger Trigger,
    SurfaceScopeContext? Scope = null,
    JsonElement? Arguments = null);
