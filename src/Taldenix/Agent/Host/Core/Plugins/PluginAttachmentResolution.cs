/*
 * Carries an attachment id, its revision and the request being resolved.
 */
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed record PluginAttachmentResolution(Guid AttachmentId, long Revision,
    SurfaceAttachmentRequest Request);
