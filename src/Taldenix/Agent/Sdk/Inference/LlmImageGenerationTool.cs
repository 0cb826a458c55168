namespace Taldenix.Agent.Sdk.Inference;

// Image-generation hosted tool (containers/LLM-image-generation-hosted-tool.json). Configuration only — the
// model uses the action to decide how to respond.
public sealed record LlmImageGenerationTool(LlmImageGenerationAction Action = default) : LlmHostedTool;
