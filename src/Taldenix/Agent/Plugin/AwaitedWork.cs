namespace Taldenix.Agent.Plugin;

using System;

using Taldenix.Agent.Sdk;

/// <summary>
/// A child conversation still working when the prompt under way started.
/// </summary>
/// <param name="Id">The child conversation.</param>
/// <param name="Kind">Its kind - sessions are user-driven, runs are automated.</param>
/// <param name="Title">A short name for it.</param>
/// <param name="Started">When its active input began, when it is running one.</param>
/// <param name="ActiveTime">The execution time accumulated across its finished inputs, when it is running one.</param>
public sealed record AwaitedWork(
	Guid Id,
	ConversationKind Kind,
	string Title,
	DateTimeOffset? Started,
	TimeSpan? ActiveTime
)
{
}
