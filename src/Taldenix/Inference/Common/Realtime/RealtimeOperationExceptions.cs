namespace Taldenix.Inference.Common.Realtime;

using Taldenix.Inference.Common.Media;
using Taldenix.Inference.Common.Resources;

/// <summary>
/// Pairs one immutable compatible error copy with the exact active failure.
/// </summary>
public sealed class RealtimeOperationException : System.Exception
{
    public RealtimeOperationException(
        RealtimeErrorEvent error,
        System.Exception innerException)
        : base(
            "The realtime operation failed.",
            innerException)
    {
        // Both arguments are checked before anything is stored, so an instance always holds an
        // error and a cause.
        System.ArgumentNullException.ThrowIfNull(
            error);
        System.ArgumentNullException.ThrowIfNull(
            innerException);
        // The with expression creates a separate record instance and sets AudioArtifacts through
        // its init accessor, so RealtimeData.Copy runs again on any list that is not null.
        var detached = error with
        {
            AudioArtifacts = error.AudioArtifacts,
        };
        this.Error = detached;
    }

    /// <summary>
    /// Gets the exact detached compatible conversation error.
    /// </summary>
    public RealtimeErrorEvent Error { get; }
}

/// <summary>
/// Pairs one immutable compatible error copy with the exact active cancellation.
/// </summary>
public sealed class RealtimeOperationCanceledException
    : System.OperationCanceledException
{
    public RealtimeOperationCanceledException(
        RealtimeErrorEvent error,
        System.OperationCanceledException innerException)
        : base(
            "The realtime operation was canceled.",
            innerException,
            (innerException
            ?? throw new System.ArgumentNullException(
                nameof(innerException)))
            .CancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(
            error);
        // This produces a separate record, the same way as in RealtimeOperationException, so
        // this.Error is a different instance from the caller's argument.
        var detached = error with
        {
            AudioArtifacts = error.AudioArtifacts,
        };
        this.Error = detached;
    }

    /// <summary>
    /// Gets the exact detached compatible conversation error.
    /// </summary>
    public RealtimeErrorEvent Error { get; }
}
