using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Upstream-owned per-provider prompt-caching capability sub-object carried on
/// <see cref="LlmProviderCapabilities.PromptCaching"/>. Two-axis policy
/// (cache + retention) mirrors the upstream contract:
/// <list type="bullet">
///   <item><description><c>Automatic</c> tells the caller whether the provider applies engine-managed caching without a caller hint.</description></item>
///   <item><description><c>AcceptsHints</c> tells the caller whether the native client can honour an upstream prompt-caching hint (e.g. Anthropic <c>cache_control</c> blocks).</description></item>
///   <item><description><c>Retentions</c> is the retention-window set the native client will accept verbatim. Defaults to empty; the engine resolver uses it as the authoritative gate before emitting <c>promptCaching.retention</c>.</description></item>
/// </list>
/// <para>
/// SDK shape mirrors <see cref="LlmProviderCapabilities"/> +
/// <see cref="LlmModelCapabilities"/>: cap fields typed as
/// <see cref="InferenceSupport"/> (open-enum carrier that preserves
/// unrecognised support reports verbatim), retention set
/// typed as <see cref="IReadOnlySet{T}"/> over the dedicated
/// open-enum carrier <see cref="LlmPromptCacheRetention"/>. Atomic-swap discipline at the per-provider slot only;
/// consumer-side type-switch on <see cref="InferenceSupport"/>
/// selects the supported / unsupported / posture
/// / unrecognised arm.
/// </para>
/// <para>
/// The sub-object is mandatory on the
/// wire when the provider mode advertises prompt caching. SDK keeps the
/// slot nullable so masked providers and older fixtures continue to
/// deserialize; the walker (<c>VerbLlmCapabilities.MapProvider</c>)
/// substitutes <c>InferenceSupport.Unknown</c> on missing source — per
/// the contract's SHOULD on conservative all-unknown default.
/// </para>
/// </summary>
public sealed record LlmPromptCacheCapabilities
{
    /// <summary>
    /// <see langword="true"/> when the provider applies engine-managed prompt
    /// caching without a caller hint.
    /// Open-enum support carrier — declared via the
    /// typed <c>supported</c> / <c>unsupported</c> / <c>posture</c> markers or
    /// preserved verbatim when the upstream value is unrecognised.
    /// </summary>
    public InferenceSupport Automatic { get; init; }

    /// <summary>
    /// <see langword="true"/> when the native client can honour an upstream
    /// prompt-caching hint.
    /// When <see cref="Automatic"/> is unrecognised AND both <see cref="AcceptsHints"/>
    /// and the matching caching cap are recognised, the engine consults
    /// <see cref="AcceptsHints"/> as the advisory fallback.
    /// </summary>
    public InferenceSupport AcceptsHints { get; init; }

    /// <summary>
    /// Retention-window set the native client accepts verbatim.
    /// Empty set is the conservative default;
    /// the engine resolver rejects retention hints not in this set.
    /// The carrier is the dedicated <see cref="LlmPromptCacheRetention"/> open
    /// enum (default <c>default</c> / <c>known extended</c>) rather than the
    /// general <see cref="LlmEnvelopeRetention"/> envelope-retention carrier.
    /// </summary>
    public IReadOnlySet<LlmPromptCacheRetention> Retentions { get; init; } = FrozenSet<LlmPromptCacheRetention>.Empty;

    /// <summary>
    /// Wire members of the capability object that none of the typed properties map are kept here
    /// and emitted again on serialization. This lets a provider add fields to the prompt-caching
    /// object without the SDK dropping them. When Retentions is absent from the JSON, it keeps its
    /// initializer, the shared empty frozen set, so it is never null after construction. An empty
    /// set means no retention hint is accepted. Because Retentions holds LlmPromptCacheRetention,
    /// its membership checks use that type's ordinal equality: "Extended" and "extended" count as
    /// distinct entries, and an unrecognised retention string can still be a member.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
