/*
 * Snapshots each queued prompt's state and a session queue's paused flag, revision and items.
 */
using System;

namespace Taldenix.Agent.Sdk;

public sealed record PromptSnapshot(Guid PromptId, long Sequence, PromptState State, Guid? TargetRunId = null, string? Diagnostic = null);

public sealed record SessionQueueSnapshot(bool Paused, long Revision, System.Collections.Generic.IReadOnlyList<PromptSnapshot> Items);
