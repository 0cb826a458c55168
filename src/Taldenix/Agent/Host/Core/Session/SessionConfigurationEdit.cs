/*
 * Holds optional session setting changes; each member defaults to null or false.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Thinking, Primary and Tier have Has flags beside them, so a null value can differ from an absent
/// one.
/// </summary>
internal sealed record SessionConfigurationEdit(
    ModelChoice? Model = null,
    bool HasThinking = false,
    LlmReasoningLevel? Thinking = null,
    PermissionMode? Mode = null,
    string? Title = null,
    IReadOnlyList<string>? Grants = null,
    bool? BackgroundWork = null,
    bool HasPrimary = false,
    string? Primary = null,
    bool HasTier = false,
    LlmServiceTier? Tier = null,
    string? ClaimWorkspace = null,
    IReadOnlyList<string>? ReadGrants = null);
