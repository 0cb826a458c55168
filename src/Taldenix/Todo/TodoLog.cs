using System;
using Microsoft.Extensions.Logging;

namespace Taldenix.Todo;

internal static class TodoLog
{
    private static readonly Action<ILogger,string,Exception?> FailureMessage=
        LoggerMessage.Define<string>(LogLevel.Error,new(1,"TodoFailure"),"{Message}");

    /// <summary>
    /// A null logger drops the failure silently, so callers need not check for one.
    /// </summary>
    internal static void Failure(this ILogger? logger,string message,Exception error)
    {
        if(logger is not null)FailureMessage(logger,message,error);
    }
}
