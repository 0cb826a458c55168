namespace Taldenix.Agent.Plugin;

using System;
using System.Collections.Generic;

using Taldenix.Agent.Sdk;

/// <summary>
/// A conversation has finished a prompt and has nothing pending to run - the point at
/// which an <see cref="IConversationContinuation"/> can hand the work back.
/// </summary>
/// <param name="Owner">The conversation that just finished.</param>
/// <param name="ProjectId">The project it belongs to.</param>
/// <param name="Kind">Whether it is a user session or automated work.</param>
/// <param name="Runs">The runs it has completed so far, in order.</param>
/// <param name="Awaiting">Work still in flight on child conversations the prompt dispatched.</param>
public sealed record ConversationIdle(
	ConversationOwner Owner,
	Guid ProjectId,
	ConversationKind Kind,
	IReadOnlyList<SettledRun> Runs,
	IReadOnlyList<AwaitedWork> Awaiting
)
{
}
