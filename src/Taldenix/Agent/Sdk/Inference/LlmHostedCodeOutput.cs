namespace Taldenix.Agent.Sdk.Inference;

using System.Collections.Generic;

/// <summary>
/// Hosted code-execution output.
/// </summary>
public sealed record LlmHostedCodeOutput(
    string Code,
    IReadOnlyList<string> Logs,
    IReadOnlyList<string> ImageUrls
) : LlmHostedToolOutput;
