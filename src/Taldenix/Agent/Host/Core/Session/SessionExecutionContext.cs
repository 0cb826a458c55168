namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Runs a start callback with execution-context flow suppressed, so work it
/// starts does not capture the caller's AsyncLocals.
/// </summary>
internal static class SessionExecutionContext
{
    internal static T StartWithoutFlow<T>(Func<T> start)
    {
        // Calling SuppressFlow while flow is already suppressed throws InvalidOperationException,
        // so this case just runs the callback.
        if (ExecutionContext.IsFlowSuppressed())
        {
            return start();
        }

        using AsyncFlowControl flow = ExecutionContext.SuppressFlow();
        // Flow is restored when the using scope ends, which is as soon as start returns. Only work
        // started synchronously inside start runs without the caller's context.
        return start();
    }
}
