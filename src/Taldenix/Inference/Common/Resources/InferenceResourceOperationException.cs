/*
 * Reports a resource operation that failed rather than was canceled, with a failure code, a
 * message and the failure record. Cleanup paths can attach refused owners, which are accumulated
 * without locks into a single field.
 */
using System.Threading;

namespace Taldenix.Inference.Common.Resources;

public sealed class InferenceResourceOperationException : Exception
{
    private object? _cleanupOwner;

    public InferenceResourceOperationException(
        InferenceFailureCode code,
        string message,
        InferenceResourceOperationFailure failure,
        Exception? innerException = null) : base(message, innerException)
    {
        ArgumentNullException.ThrowIfNull(failure);
        Code = code;
        Failure = failure;
    }

    public InferenceFailureCode Code { get; }

    public InferenceResourceOperationFailure Failure { get; }

    internal void RetainCleanupOwner(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (Failure.Phase != InferenceResourceOperationPhase.Cleanup)
        {
            throw new InvalidOperationException(
                "Only an actual cleanup failure can retain its refused owner.");
        }
        // Lock-free accumulation: a lost CompareExchange race rereads the field and retries. A
        // second owner turns the stored value into (first, second), and a third turns it into
        // ((first, second), third).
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
