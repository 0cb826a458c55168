/*
 * Wraps an asynchronous action with started, completed, cancelled or failed log records that share
 * one operation id. An AsyncLocal tracks nesting, so a nested operation's start record names the
 * id of the operation enclosing it. Exceptions are logged and then rethrown.
 */
#nullable enable
using System.Diagnostics;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Operation diagnostics independent of the UI composition root.
/// </summary>
public static class LiveDiagnostics
{
    public const string SourceContext = "Taldenix.Agent.Host.Diagnostics";
    /// <summary>
    /// Each async flow sees its own value, and a value set inside an awaited call does not leak
    /// back into the caller.
    /// </summary>
    private static readonly AsyncLocal<Guid?> CurrentOperation = new();

    /// <summary>
    /// Provider-authored exception text with a type/message fallback.
    /// </summary>
    public static string ExceptionText(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        try
        {
            return error.ToString();
        }
        catch (Exception)
        {
            // Used when an exception's own ToString throws.
            return error.GetType().FullName ?? "Exception details unavailable";
        }
    }

    /// <summary>
    /// Completion is sufficient for asynchronous operations; the operation
    /// boundary owns faults and never observes readiness from inside the work.
    /// </summary>
    public static async Task RunAsync(
        ILogger logger,
        string operation,
        Func<Task> action,
        Guid? sessionId = null,
        LogEventLevel level = LogEventLevel.Information)
    {
        Guid operationId = Guid.NewGuid();
        Guid? parent = CurrentOperation.Value;
        CurrentOperation.Value = operationId;
        long started = Stopwatch.GetTimestamp();
        ILogger events = logger.ForContext("SourceContext", SourceContext);
        events.Write(level, "Operation {Operation} {OperationId} parent {ParentOperationId} session {SessionId} started",
            operation, operationId, parent, sessionId);
        try
        {
            await action().ConfigureAwait(false);
            events.Write(level, "Operation {Operation} {OperationId} session {SessionId} completed in {ElapsedMs} ms",
                operation, operationId, sessionId, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
        catch (OperationCanceledException error) when (error.CancellationToken.IsCancellationRequested)
        {
            // Normal disposal/cancellation is not an operation fault.
            events.Write(level, "Operation {Operation} {OperationId} session {SessionId} cancelled after {ElapsedMs} ms",
                operation, operationId, sessionId, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            // This branch applies only when the exception's own token was cancelled; an
            // OperationCanceledException without a cancelled token is logged as a failure below.
            // Either way, the exception is rethrown.
            throw;
        }
        catch (Exception error)
        {
            events.Error("Operation {Operation} {OperationId} session {SessionId} failed after {ElapsedMs} ms: {Shape}",
                operation, operationId, sessionId, Stopwatch.GetElapsedTime(started).TotalMilliseconds, ExceptionLogText.Shape(error));
            throw;
        }
        finally
        {
            // Restoring the parent id in finally returns the flow to the enclosing operation even
            // after a failure.
            CurrentOperation.Value = parent;
        }
    }

}

/// <summary>
/// Holds a runtime-adjustable minimum level that starts at Information; loggers built with this
/// switch follow changes to its MinimumLevel.
/// </summary>
public sealed class ApplicationDiagnosticLevel
{
    public LoggingLevelSwitch Switch { get; } = new(LogEventLevel.Information);
}
