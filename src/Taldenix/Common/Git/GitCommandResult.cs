namespace Taldenix.Common.Git;

/// <summary>
/// Outcome of a command intentionally split into separate preparation and commit stages.
/// </summary>
/// <param name="State">The completed outcome or the first recognized point of interruption.</param>
/// <param name="Failure">The recognized failure category when State is Failed; otherwise null.</param>
/// <param name="Diagnostic">Optional concise diagnostic output that the caller may display or log.</param>
public sealed record GitCommandResult(
	GitCommandState State,
	GitFailure? Failure = null,
	string? Diagnostic = null
);
