namespace Taldenix.Agent.Plugin;

using System;
using System.Collections.Generic;

using Taldenix.Agent.Sdk;

/// <summary>
/// One finished run of work, as an <see cref="IConversationContinuation"/> sees it: what it
/// ran, what came of it, and - by <see cref="RunInput.FeatureId"/> - which features it served.
/// </summary>
/// <param name="RunId">The run.</param>
/// <param name="Outcome">How the run ended.</param>
/// <param name="Inputs">The inputs the run was built from, in order.</param>
/// <param name="Started">When the run began.</param>
/// <param name="Ended">When the run stopped.</param>
/// <param name="Activity">What the run was doing when it stopped.</param>
public sealed record SettledRun(
	Guid RunId,
	InputRunOutcome Outcome,
	IReadOnlyList<RunInput> Inputs,
	DateTimeOffset Started,
	DateTimeOffset Ended,
	RunActivity Activity
)
{
}
