/*
 * Collects cleanup-phase resource failures found anywhere inside recorded exceptions and later
 * rethrows them together. Record walks each exception tree depth-first and keeps only failures
 * whose phase is Cleanup. It then adds them to a list shared under a lock, one entry per instance.
 * ReleaseAsync copies that list under the same lock and throws directly: one failure is rethrown
 * with its original stack trace, several are wrapped in an AggregateException, and none gives a
 * completed task.
 */
using System.Runtime.ExceptionServices;
using System.Threading;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal sealed class LlmCleanupOutcomes
{
    private readonly Lock _gate = new();
    private readonly List<Exception> _failures = [];

    internal void Record(Exception error)
    {
        var pending = new Stack<Exception>();
        // Visits are tracked by reference, so an exception reached twice through shared or cyclic
        // inner links is examined once.
        var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        var cleanup = new List<Exception>();
        pending.Push(error);
        while (pending.TryPop(out var current))
            if (seen.Add(current))
            {
                if (current is InferenceResourceOperationException { Failure.Phase: InferenceResourceOperationPhase.Cleanup } or
                    InferenceResourceOperationCanceledException { Failure.Phase: InferenceResourceOperationPhase.Cleanup })
                    cleanup.Add(current);
                if (current is AggregateException aggregate)
                    for (var index = aggregate.InnerExceptions.Count - 1; index >= 0; index -= 1)
                        pending.Push(aggregate.InnerExceptions[index]);
                else if (current.InnerException is { } inner)
                    pending.Push(inner);
            }
        using var scope = _gate.EnterScope();
        foreach (var failure in cleanup)
            if (!_failures.Any(_ => ReferenceEquals(_, failure)))
                _failures.Add(failure);
    }

    internal Task ReleaseAsync()
    {
        Exception[] failures;
        // The snapshot lets the throw below happen after the lock is released.
        using (var scope = _gate.EnterScope())
            failures = [.. _failures];
        if (failures.Length == 1)
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures.Length > 0)
            throw new AggregateException(failures);
        return Task.CompletedTask;
    }
}
