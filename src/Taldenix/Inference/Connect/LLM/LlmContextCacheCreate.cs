using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Utilities;
using System;
using System.Collections.Generic;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Describes a host-observable provider-backed context cache that deployment code explicitly
/// wants a provider to encode and retain across later model requests.
/// </summary>
/// <remarks>
/// <para>
/// This contract is intentionally not a generic prefix cache. The supplied system prompt,
/// model-visible context entries, and optional settled transcript together form one coherent
/// cached-model request prefix. If an active tool catalog is part of that prefix, deployments
/// must explicitly commit to <see cref="ToolCatalogPolicy.Preserve"/> so the provider cannot
/// silently discard cached model-visible content. Connect does not recover, retain, infer, or
/// pair old input caches on its own.
/// </para>
/// <para>
/// A provider-created cache is not usable until it is committed and explicitly paired with a
/// later model turn. After commit, the host must replace the latest visible transcript
/// message with the cached interaction and start the next turn with no additional
/// settled messages.
/// </para>
/// </remarks>
/// <param name="SystemPrompt">Optional system prompt included at the start of the cached model prefix.</param>
/// <param name="Context">Model-visible context entries included in the cache.</param>
/// <param name="Transcript">Optional settled transcript included in the cache. The transcript must not include a pending user prompt or a resumable continuation owjecct.</param>
/// <param name="Retention">Optional provider retention hint.</param>
/// <param name="ToolCatalogPolicy">Explicit commitment about whether the active tool catalog is encoded by the cache.</param>
public sealed record LlmContextCacheCreate(
    string? SystemPrompt,
    IReadOnlyList<LlmAgentContextEntry> Context,
    IReadOnlyList<LlmChatMessage>? Transcript,
    TimeSpan? Retention,
    ToolCatalogPolicy ToolCatalogPolicy);
