using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Tools;
using Taldenix.Inference.Connect.LLM.Internal;
using Microsoft.Extensions.Primitives;
using System.Collections.Generic;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Describes the LLM 2.0 setup contract: the runtime identity/capabilities, provider choice, models, and variant overrides.
/// Runtime controls such as cache and locale are deployment concerns supplied at runtime rather than identity-bearing setup.
/// Connect owns connection identity, including active configuration and prompt cache.
/// </summary>
/// <param name="Capabilities">The runtime's native tool capabilities and managed-native tool resolution policy.</param>
/// <param name="SelectedProviderId">Optional explicit provider selection.</param>
/// <param name="SelectedModelName">Optional explicit model selection within the selected provider.</param>
/// <param name="ModelNameOverrides">Optional per-provider model name mappings applied only when constructing a Connect connection.</param>
public sealed record LlmSetupConfiguration(
    LlmAgentRuntimeProfile Capabilities,
    string? SelectedProviderId,
    string? SelectedModelName,
    IReadOnlyDictionary<string, string>? ModelNameOverrides = null);
