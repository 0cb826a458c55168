/*
 * Invokes each subscriber of an event in turn and logs a publish record plus entry and exit
 * records per subscriber, with elapsed milliseconds. Any subscriber exception is logged instead of
 * propagated. Record writes these under a fixed source context and swallows its own failures.
 */
#nullable enable
using System.Diagnostics;
using Serilog;
using Serilog.Debugging;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core;

public static class HostEvents
{
    public static void Raise(EventHandler? handlers, object? sender, string publisher, ILogger logger,
        Guid? sessionId = null, string eventName = "Changed")
        => Deliver(handlers, handler => ((EventHandler)handler)(sender, EventArgs.Empty), eventName, publisher, logger, sessionId);

    public static void Raise<T>(EventHandler<T>? handlers, object? sender, T value, string eventName,
        string publisher, ILogger logger, Guid? sessionId = null)
        => Deliver(handlers, handler => ((EventHandler<T>)handler)(sender, value), eventName, publisher, logger, sessionId);

    private static void Deliver(Delegate? handlers, Action<Delegate> invoke, string eventName,
        string publisher, ILogger logger, Guid? sessionId)
    {
        // The invocation list is read once, so subscribers added during delivery are not called;
        // null handlers give an empty list, and Publish is still logged.
        Delegate[] subscribers = handlers?.GetInvocationList() ?? [];
        Record(logger, LogEventLevel.Information, eventName, publisher, sessionId, "Publish", "Published", null, null, null);
        for (int index = 0; index < subscribers.Length; index++)
        {
            long started = Stopwatch.GetTimestamp();
            string outcome = "Completed";
            Record(logger, LogEventLevel.Information, eventName, publisher, sessionId, "Entry", "Entered", index, null, null);
            try
            {
                invoke(subscribers[index]);
            }
            catch (Exception error)
            {
                // A throwing subscriber is logged as Failed, and the remaining subscribers still
                // run.
                outcome = "Failed";
                Record(logger, LogEventLevel.Error, eventName, publisher, sessionId, "Callback", outcome, index, null, ExceptionLogText.Shape(error));
            }
            finally
            {
                // Exit is logged in finally for both outcomes, timed from just before Entry.
                Record(logger, LogEventLevel.Information, eventName, publisher, sessionId, "Exit", outcome, index,
                    Stopwatch.GetElapsedTime(started).TotalMilliseconds, null);
            }
        }
    }

    // Diagnostic emission must never change the owner's event outcome.
    internal static void Record(ILogger logger, LogEventLevel level, string eventName, string publisher,
        Guid? sessionId, string operation, string outcome, int? subscriber, double? elapsed, string? errorDetails)
    {
        try
        {
            ILogger diagnostics = logger.ForContext("SourceContext", "Taldenix.Agent.Host.Plugins.Events");
            // Returns before any formatting when the level is disabled.
            if (!diagnostics.IsEnabled(level))
            {
                return;
            }
            diagnostics.Write(level, "Event {EventName} publisher {Publisher} session {SessionId} {Operation} {Outcome} subscriber {SubscriberIndex} elapsed {ElapsedMs} error {ErrorDetails}",
                eventName, publisher, sessionId, operation, outcome, subscriber, elapsed, errorDetails);
        }
        catch (Exception)
        {
            // If logging throws, one line goes to Serilog's SelfLog, and even a failure there is
            // swallowed.
            try
            {
                SelfLog.WriteLine("Taldenix host event diagnostics could not be emitted.");
            }
            catch (Exception)
            {
            }
        }
    }
}
