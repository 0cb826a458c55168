using Avalonia;
using Avalonia.Logging;
using Serilog;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Writes Avalonia's own account of what it is laying out to the application log, taking over its
/// sink before the application starts.
/// </summary>
/// <remarks>
/// <para>
/// Without this, layout is invisible beyond the stack trace one thrown exception happens to
/// produce. A layout that invalidates itself through dispatcher work is the one failure that
/// produces neither: there is no exception, the dispatcher just never goes idle, so no amount of
/// exception evidence describes it.
/// </para>
/// <para>
/// The events are imperative and per layout pass, so the floor is
/// <see cref="LogEventLevel.Warning"/>: a healthy session never emits one, and every emission is
/// itself the finding.
/// </para>
/// </remarks>
internal sealed class AvaloniaLayoutLog : ILogSink
{
    internal const string SourceContext = "Avalonia.Layout";

    private readonly Serilog.ILogger logger;
    private readonly ILogSink? inner;

    public AvaloniaLayoutLog(ILogSink? inner, Serilog.ILogger logger)
    {
        this.inner = inner;
        this.logger = logger.ForContext(Serilog.Core.Constants.SourceContextPropertyName, SourceContext);
    }

    /// <summary>
    /// Replaces Avalonia's sink with this one, keeping whatever sink was already installed behind
    /// it.
    /// </summary>
    /// <remarks>
    /// Must run before the application starts: anything written ahead of the swap never reaches
    /// the application log.
    /// </remarks>
    internal static void Install(Serilog.ILogger logger)
    {
        // The previous sink is passed in as the inner one, so installing this keeps Avalonia's
        // existing output working.
        Logger.Sink = new AvaloniaLayoutLog(Logger.Sink, logger);
    }

    public bool IsEnabled(LogEventLevel level, string area)
    {
        // Enabled if either this sink or the inner one wants the event, so neither loses events
        // the other would filter out.
        return Reaches(level, area) || (inner?.IsEnabled(level, area) ?? false);
    }

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate)
    {
        // The inner sink gets the event first and only when it asked for it; this sink then
        // applies its own filter in Write.
        if (inner?.IsEnabled(level, area) ?? false)
        {
            inner.Log(level, area, source, messageTemplate);
        }

        Write(level, area, source, messageTemplate, Array.Empty<object>());
    }

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        if (inner?.IsEnabled(level, area) ?? false)
        {
            inner.Log(level, area, source, messageTemplate, propertyValues);
        }

        Write(level, area, source, messageTemplate, propertyValues);
    }

    private void Write(LogEventLevel level, string area, object? source, string messageTemplate, object?[] propertyValues)
    {
        if (!Reaches(level, area))
        {
            return;
        }

        // Avalonia supplies the element its own area code could resolve, and a caller can supply
        // one of its own - but only as a positional argument, so there is no property to read it
        // from by name.
        StyledElement? element = propertyValues.OfType<StyledElement>().FirstOrDefault() ?? source as StyledElement;
        // The two extra arguments are appended after the caller's values so they bind to the last
        // two template holes added below.
        object?[] arguments =
        [
            ..propertyValues,
            element?.GetType().FullName ?? "none",
            element?.Name ?? "unnamed"
        ];

        // Anything below Warning has already been filtered out: Error and Fatal are written as
        // errors, Warning as a warning.
        Serilog.Events.LogEventLevel severity =
            level >= LogEventLevel.Error ? Serilog.Events.LogEventLevel.Error : Serilog.Events.LogEventLevel.Warning;

        // The template is concatenated rather than passed as a property, so the caller's own holes
        // keep their positions ahead of ControlType and ControlName.
        logger.Write(severity, "Avalonia layout: " + messageTemplate + " Control {ControlType} named {ControlName}.", arguments);
    }

    private static bool Reaches(LogEventLevel level, string area)
    {
        // Only Warning and above from the layout area reach the application log; everything else
        // is left to the inner sink.
        return level >= LogEventLevel.Warning && area == LogArea.Layout;
    }
}
