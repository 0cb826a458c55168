/*
 * Defines prompt input as text with attachments, plus optional provenance carrying the original
 * JSON bundle and severity-tagged diagnostics.
 */
using System.Collections.Generic;
using System.Text.Json;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

public sealed record PromptInput(string Text, IReadOnlyList<LlmAttachment> Attachments)
{
    public PromptProvenance? Provenance { get; init; }
}

public sealed record PromptProvenance(string Feature, string Source, string? AssetName, string? CatalogRevision,
    JsonElement OriginalBundle)
{
    /// <summary>
    /// Defaults to empty, so such provenance never blocks a send.
    /// </summary>
    public IReadOnlyList<PromptProjectionDiagnostic> Diagnostics { get; init; } = [];
}

public sealed record PromptProjectionDiagnostic(PromptProjectionSeverity Severity, string Message);
