/*
 * Carries the failure record of a canceled resource operation along with the token that canceled
 * it. Cleanup code can attach the owner objects whose cleanup was refused, and the exception then
 * keeps them referenced. The first owner is stored directly and each later distinct owner is
 * nested into a tuple, without locks.
 */
using System.Threading;

namespace Taldenix.Inference.Common.Resources;

public sealed class InferenceResourceOperationCanceledException : OperationCanceledException
{
    private object? _cleanupOwner;

    public InferenceResourceOperationCanceledException(
        InferenceResourceOperationFailure failure,
        CancellationToken cancellationToken,
        Exception? innerException = null) : base(
        "The resource operation was canceled.",
        innerException,
        cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(failure);
        Failure = failure;
    }

    public InferenceResourceOperationFailure Failure { get; }

    internal void RetainCleanupOwner(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (Failure.Phase != InferenceResourceOperationPhase.Cleanup)
        {
            throw new InvalidOperationException(
                "Only an actual cleanup failure can retain its refused owner.");
        }
        // Compare-and-swap loop: if another thread changed the field, the exchange fails and the
        // loop rereads and retries. The call does nothing only when the stored value is that same
        // owner, so retaining A and then B stores (A, B).
        while (true)
        {
            var current = Volatile.Read(in _cleanupOwner);
            if (current == owner)
            {
                break;
            }
            var next = current is null ? owner : (current, owner);
            if (Interlocked.CompareExchange(
                ref _cleanupOwner, next, current) == current)
            {
                break;
            }
        }
    }
}
