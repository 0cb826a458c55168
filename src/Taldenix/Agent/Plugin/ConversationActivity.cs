namespace Taldenix.Agent.Plugin;

using System;
using System.Collections.Generic;

/// <summary>
/// A snapshot of whether a conversation is actively in use and what it is awaiting: its
/// owner is running a prompt, and its child conversations each have work in flight.
/// </summary>
/// <param name="OwnerBusy">Whether the conversation's own owner is actively running a prompt.</param>
/// <param name="Awaiting">The child conversations currently still working in the background.</param>
/// <param name="ObservedAt">When the activity was sampled.</param>
public sealed record ConversationActivity(
	bool OwnerBusy,
	IReadOnlyList<AwaitedWork> Awaiting,
	DateTimeOffset ObservedAt
)
{
}
