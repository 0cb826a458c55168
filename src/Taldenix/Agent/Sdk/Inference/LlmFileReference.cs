namespace Taldenix.Agent.Sdk.Inference;

using System.Text.Json.Serialization;

/// <summary>
/// A file-reference part of a message.
/// </summary>
public sealed record LlmFileReference(
    [property: JsonRequired] ProviderFileReference File
) : LlmMessageAttachment;
