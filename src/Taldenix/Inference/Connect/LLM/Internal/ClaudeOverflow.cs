using System;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Ordinal case-insensitive substring match; a null detail counts as no overflow.
/// </summary>
internal static class ClaudeOverflow
{
    /// <summary>
    /// Claude's one context-overflow signature, at the head of the batch provider's
    /// non-zero-exit <see cref="ProviderError"/> detail (`claude` prints it on stdout,
    /// which the runner surfaces) and in <see cref="ContentViolation"/> messages.
    /// </summary>
    internal static bool IsContextOverflow(string? detail)
        => detail?.Contains("prompt is too long", StringComparison.OrdinalIgnoreCase) ?? false;
}
