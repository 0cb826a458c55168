namespace Taldenix.Agent.Plugin;

using System;

/// <summary>
/// An input a run was built from.
/// </summary>
/// <param name="InputId">The input.</param>
/// <param name="Source">How it reached the conversation.</param>
/// <param name="FeatureId">The feature or survey it served, when it was enqueued against one.</param>
public sealed record RunInput(
	Guid InputId,
	RunInputSource Source,
	string? FeatureId
)
{
}
