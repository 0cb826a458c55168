/*
 * Logs plugin messages at Information or Warning level through cached LoggerMessage delegates,
 * with each level under its own event id. Both methods do nothing when the logger is null.
 */
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

public static class RemoteLog
{
    private static readonly Action<ILogger, string, Exception?> InformationMessage
        = LoggerMessage.Define<string>(LogLevel.Information, new EventId(1, "RemoteInformation"), "{Message}");

    private static readonly Action<ILogger, string, Exception?> WarningMessage
        = LoggerMessage.Define<string>(LogLevel.Warning, new EventId(2, "RemoteWarning"), "{Message}");

    public static void Information(this ILogger? logger, string message)
    {
        if (logger is not null)
            InformationMessage(logger, message, null);
    }

    public static void Warning(this ILogger? logger, string message, Exception? error = null)
    {
        if (logger is not null)
            WarningMessage(logger, error is null ? message : $"{message} ({error.GetType().Name})", null);
    }
}
