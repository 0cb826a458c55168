namespace Taldenix.Agent.Sdk.Inference;

using System.Collections.Generic;

/// <summary>
/// Hosted document-search output.
/// </summary>
public sealed record LlmHostedDocumentSearchOutput(
    IReadOnlyList<LlmHostedDocumentMatch> Results
) : LlmHostedToolOutput;
