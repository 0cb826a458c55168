namespace Taldenix.Common.Git;

/// <summary>
/// Per-reference result from the service before the adapter projects it to the existing git-http-backend wire status.
/// </summary>
public sealed record GitPushRefResult(
    string DestinationRef,
    GitPushOutcome Outcome,
    string? Diagnostic = null);

/// <summary>
/// Git service response containing all per-reference phase results and optional adapter-safe diagnostics.
/// </summary>
public sealed record GitPushResult(
    System.Collections.Generic.IReadOnlyList<GitPushRefResult> Refs,
    string? Diagnostic = null);
