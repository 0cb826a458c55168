using System.Collections.Immutable;

using AngleSharp.Css.Parser;
using AngleSharp.Css;

using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins.Composer;

using HostAttachments = Taldenix.Agent.Host.Core.Notifications.Attachments;

using static Taldenix.Agent.Host.Core.Inference.InferenceCompatibility;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Turns released attachments into a payload that records their omission.
/// </summary>
public delegate InferencePayload AttachmentOmission(
    IReadOnlyList<ReleasedAttachment> released);
