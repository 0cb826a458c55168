/*
 * Holds an attachment's binary kind, file name and index as an immutable record.
 */
namespace Taldenix.Agent.Host.Core.Session;

using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

public sealed record ReleasedAttachment(LlmBinaryKind Kind, string FileName, int Index);
