/*
 * Tool call record holding a name and raw JSON arguments; the id goes to the base.
 */
namespace Taldenix.Agent.Sdk.Inference;

public sealed record LlmToolCall(string Id, string Name, string ArgumentsJson) : LlmClientToolCall(Id);
