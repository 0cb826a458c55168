/*
 * Decides, per extension identifier, how long to wait before restarting after a crash, or returns
 * null to stop restarting. Ready records when an instance came up, and Crash counts failures
 * against that time.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Host.Core.Extensions;

internal sealed class ExtensionCrashSequence
{
    private static readonly TimeSpan Settled = TimeSpan.FromMinutes(5);
    private readonly TimeSpan firstRestartDelay;
    private readonly TimeSpan secondRestartDelay;
    private readonly object gate = new();
    private readonly Dictionary<string, (int Failures, DateTimeOffset? ReadyAt)> families = new(StringComparer.Ordinal);

    public ExtensionCrashSequence(TimeSpan firstRestartDelay, TimeSpan secondRestartDelay)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(firstRestartDelay, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(secondRestartDelay, TimeSpan.Zero);
        this.firstRestartDelay = firstRestartDelay;
        this.secondRestartDelay = secondRestartDelay;
    }

    public void Ready(string extensionId, DateTimeOffset now)
    {
        lock (gate) families[extensionId] = (families.GetValueOrDefault(extensionId).Failures, now);
    }

    public TimeSpan? Crash(string extensionId, DateTimeOffset now)
    {
        lock (gate)
        {
            var (failures, readyAt) = families.GetValueOrDefault(extensionId);
            // A crash five minutes or more after the last Ready starts a fresh count, so a crash
            // after six minutes of readiness returns the first delay again.
            if (readyAt is { } settled && now - settled >= Settled) failures = 0;
            failures++;
            // A third crash returns null and clears the count. The ready time is cleared too, so
            // only a new Ready call can make it settle again.
            families[extensionId] = (failures >= 3 ? 0 : failures, null);
            return failures switch { 1 => firstRestartDelay, 2 => secondRestartDelay, _ => null };
        }
    }
}
