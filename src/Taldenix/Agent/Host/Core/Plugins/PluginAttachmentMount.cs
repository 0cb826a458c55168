using System.Text.Json;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Represents one attachment mount with its scope, target snapshot and arguments.
/// </summary>
internal sealed record PluginAttachmentMount(
    Guid AttachmentId,
    Guid TargetId,
    Guid MatchId,
    Guid InstanceId,
    PublishedPluginSurface Surface,
    SurfaceScopeContext Scope,
    UiTargetSnapshot Target,
    JsonElement? Arguments);
