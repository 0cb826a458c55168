using System;
using System.Collections.Generic;

namespace Taldenix.Inference.Common.Setup;

/// <summary>Result returned by one setup action.</summary>
/// <remarks>
/// Exactly one interaction row applies while <see cref="State"/> is <see cref="SetupActionState.AwaitingInteraction"/>.
/// </remarks>
/// <param name="State">Action execution state.</param>
/// <param name="Issues">Optional setup issues.</param>
/// <param name="Interaction">Required input/choice/authorization request when awaiting interaction.</param>
/// <param name="IsRetryable">Whether adapter retry may succeed without user action.</param>
public sealed record SetupActionResult(
    SetupActionState State,
    IReadOnlyList<SetupIssue>? Issues = null,
    SetupInteraction? Interaction = null,
    bool IsRetryable = false)
{
    /// <summary>Human-readable progress message.</summary>
    public string? Message { get; init; }

    /// <summary>Optional elapsed time for diagnostics.</summary>
    public TimeSpan? Elapsed { get; init; }

    /// <summary>Action completed successfully.</summary>
    public static SetupActionResult Completed { get; } = new(SetupActionState.Completed);
}
