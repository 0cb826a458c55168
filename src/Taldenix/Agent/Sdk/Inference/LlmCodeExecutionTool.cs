/*
 * A hosted tool for code execution that declares no members of its own.
 */
namespace Taldenix.Agent.Sdk.Inference;

public sealed record LlmCodeExecutionTool : LlmHostedTool;
