/*
 * Error and warning helpers for the questions plugin that do nothing when no logger is given. They
 * use precompiled LoggerMessage delegates with event ids 1 and 2.
 */
using Microsoft.Extensions.Logging;

namespace Taldenix.Questions.Plugin;

internal static class QuestionsLog
{
    /// <summary>
    /// The text is passed as the single {Message} argument, so braces inside it are not read as
    /// template placeholders.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> FailureMessage =
        LoggerMessage.Define<string>(
            LogLevel.Error,
            new EventId(1, "QuestionsFailure"),
            "{Message}");

    internal static void Failure(this ILogger? logger, string message, Exception? error = null)
    {
        if (logger is not null)
            FailureMessage(logger, message, error);
    }

    private static readonly Action<ILogger, string, Exception?> WarningMessage =
        LoggerMessage.Define<string>(
            LogLevel.Warning,
            new EventId(2, "QuestionsWarning"),
            "{Message}");

    internal static void Warning(this ILogger? logger, string message, Exception? error = null)
    {
        if (logger is not null)
            WarningMessage(logger, message, error);
    }
}
