/*
 * Message attachment that refers to an inference resource, which JSON requires.
 */
namespace Taldenix.Agent.Sdk.Inference;

using System.Text.Json.Serialization;

public sealed record LlmResourceAttachment([property: JsonRequired] InferenceResourceReference Resource) : LlmMessageAttachment;
