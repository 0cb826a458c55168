/*
 * Holds prepared prompt text, attachments and optional provenance, converts them to a PromptInput,
 * and checks the provenance diagnostics for a blocking one.
 */
using System.Collections.Generic;
using System.Linq;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

public sealed record PreparedPrompt(string Text, IReadOnlyList<LlmAttachment> Attachments, PromptProvenance? Provenance = null)
{
    public PromptInput ToInput() => new(Text, Attachments) { Provenance = Provenance };

    /// <summary>
    /// Null provenance yields false, not a block.
    /// </summary>
    public bool BlocksSend() => Provenance?.Diagnostics.Any(item => item.Severity == PromptProjectionSeverity.Blocking) == true;
}

public sealed record DraftPreparationResult(DraftPreparationStatus Status, long DraftRevision, bool DraftIsEmpty);
