/*
 * Describes one attachment rule: ids, manifest ownership flag and its request.
 */
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed record PluginAttachmentRule(Guid Id, string RuleId,
    bool ManifestOwned, SurfaceAttachmentRequest Request);
