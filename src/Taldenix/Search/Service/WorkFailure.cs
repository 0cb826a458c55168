/*
 * Treats an error as a real failure unless it is cancellation that the token requested.
 */
namespace Taldenix.Search.Service;

internal static class WorkFailure
{
    internal static bool Is(Exception error, CancellationToken token) =>
        error is not OperationCanceledException || !token.IsCancellationRequested;
}
