/*
 * Declares a delegate that turns a read-only list of released attachments into one inference
 * payload.
 */
using System.Collections.Immutable;

using AngleSharp.Css.Parser;
using AngleSharp.Css;

using Taldenix.Agent.Host.Core.Inference;



namespace Taldenix.Agent.Host.Core.Session;

public delegate InferencePayload AttachmentOmission(
    IReadOnlyList<ReleasedAttachment> released);
