/*
 * Pairs an attachment status snapshot with its target and scope, plus internal identity.
 */
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed record PluginAttachmentMatch(UiAttachmentSnapshot Status,
    UiTargetSnapshot Target, SurfaceScopeContext Scope)
{
    internal Guid Identity { get; init; }
}
