/*
 * Pairs a steer outcome with the id of its prompt.
 */
namespace Taldenix.Agent.Sdk;

public sealed record ProjectSessionSteerResult(Guid PromptId, SteerResult Result);
