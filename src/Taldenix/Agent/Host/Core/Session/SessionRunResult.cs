using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// The result of settling an accepted input and committing its message as a
/// single step.
public sealed record SessionRunResult(
    InputAcceptance Acceptance,
    InputRunOutcome Outcome,
    string? Diagnostic = null,
    string? LlmThreadId = null,
    string? LlmTurnId = null,
    string? AcknowledgementDiagnostic = null,
    ContextCommit? SettledContext = null,
    string? CompletionDiagnostic = null)
{
    /// Token accounting for this settled run; null when no usage was reported.
    public UsageSettlement? Usage { get; init; }

    /// Redacted run visibility, starting at zero counts.
    public RunActivity Activity { get; init; } = new(0, 0);
}
