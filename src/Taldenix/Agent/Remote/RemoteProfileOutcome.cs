using Taldenix.Agent.Common;

namespace Taldenix.Agent.Remote;

/// <summary>One requested profile and its outcome.</summary>
/// <param name="Requested">The profile as it was requested.</param>
/// <param name="Outcome">What became of the profile.</param>
/// <param name="Diagnostic">Why the profile could not run; null otherwise.</param>
public sealed record RemoteProfileOutcome(RemoteProfileEntry Requested, string Outcome, string? Diagnostic);
