namespace Taldenix.Agent.Host.Core.Session;

using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Index is an int position; its base and range are not checked here.
/// </summary>
public sealed record ReleasedAttachment(LlmBinaryKind Kind, string FileName, int Index);

/// <summary>
/// Turns the attachments a stored input releases (in index order) into the payload that records
/// them as omitted, in the shape of the codec that will encode the input.
/// </summary>
public delegate Taldenix.Agent.Host.Core.Inference.InferencePayload AttachmentOmission(IReadOnlyList<ReleasedAttachment> released);
