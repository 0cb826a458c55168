/*
 * Serves an agent tool with two modes: reading a single crash report by path, or querying the
 * host's persisted log events with optional filters. ExecuteAsync checks the input first, then
 * either hands off to ReadCrashReportAsync or builds a LogDiagnosticQuery from time bounds, ids, a
 * level and a resolved workspace path. Failures from the host diagnostics reads are caught and
 * returned as refusals through the shared services object rather than thrown. Report and
 * ReadCrashReportAsync each fill a ToolResultBuilder with structured Data, text lines and evidence
 * citations, and the Json and Text overloads render the same records in those two forms. Paging is
 * cursor-based: a cursor returned by the host marks the result truncated and is handed back as the
 * continuation.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.DiagnosticLogs;

/// <summary>Reads the host's persisted log stream, filtered and paged.</summary>
internal sealed class LogsTool : IAgentToolHandler
{
    /// <summary>Every filter field the request may carry. Rejected with reading a crash report,
    /// which the host serves without the log stream.</summary>
    private static readonly string[] LogFilters =
    [
        "applicationRunId", "pluginId", "generationId", "workspaceFilter",
        "minimumLevel", "since", "until", "searchText"
    ];

    /// <summary>
    /// Supplies every host dependency the tool uses: Diagnostics for the reads, Refuse for error
    /// results and Implementation for the result builder.
    /// </summary>
    private readonly DiagnosticsServices services;

    public LogsTool(DiagnosticsServices services)
    {
        this.services = services;
    }

    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Only context is null-checked, because every refusal path and both result builders need
        // it; input is a struct and cannot be null.
        ArgumentNullException.ThrowIfNull(context);
        // The refusal target prefers the crash report path, then the raw applicationRunId text,
        // then a fixed phrase. For example, input {"applicationRunId":"abc"} gives target "abc"
        // even though that value fails the UUID parse below.
        var crashReport = ToolFields.OptionalText(input, "crashReport");
        var target = crashReport ?? ToolFields.OptionalText(input, "applicationRunId")
                     ?? "the current application run";
        // This check runs before the crashReport branch, so its refusal applies to both modes; a
        // non-null return is the error to report.
        var missing = ToolInputRules.RejectNul(input);
        if (missing != null)
        {
            return services.Refuse(context, target, missing);
        }

        if (crashReport != null)
        {
            // Presence is tested with TryGetProperty, so a filter field sent with a JSON null
            // value still causes the refusal.
            if (LogFilters.Any(field => input.TryGetProperty(field, out _)))
            {
                return services.Refuse(context, target, ToolErrors.InvalidInput(
                    "crashReport", "reads one crash report; omit the log filters"));
            }

            // The crash report read is paged by the same PageRequest fields as the log read.
            return await ReadCrashReportAsync(
                context, crashReport, PageRequest.Read(input), cancellationToken).ConfigureAwait(false);
        }

        // A non-null return is the error to refuse with; only otherwise is sinceTime used, and it
        // is passed to the query unchanged.
        var since = ToolInputRules.OptionalTime(input, "since", out var sinceTime);
        if (since != null)
        {
            return services.Refuse(context, target, since);
        }

        var until = ToolInputRules.OptionalTime(input, "until", out var untilTime);
        if (until != null)
        {
            return services.Refuse(context, target, until);
        }

        // Here applicationRunId is read as a UUID, unlike the plain text used for the target
        // above.
        var applicationRunId = ToolFields.OptionalUuid(input, "applicationRunId");
        var pluginId = ToolFields.OptionalText(input, "pluginId");
        var generationId = ToolFields.OptionalUuid(input, "generationId");
        var workspaceFilter = ToolFields.OptionalText(input, "workspaceFilter");
        // When no level is given the query starts at "information"; LevelNamed turns the name into
        // the level value the query takes.
        var minimumLevel = ToolFields.OptionalText(input, "minimumLevel") ?? "information";
        var searchText = ToolFields.OptionalText(input, "searchText");
        var page = PageRequest.Read(input);

        string? workspace = null;
        if (workspaceFilter != null)
        {
            // The workspace filter goes through the checked path resolver with a read-only effect,
            // and the query receives the resolved path instead of the raw text.
            var (path, failure) = await CanonicalPath.ResolveCheckedAsync(
                context, "workspaceFilter", workspaceFilter, ToolEffect.ReadOnly,
                cancellationToken).ConfigureAwait(false);
            if (failure != null)
            {
                return services.Refuse(context, target, failure);
            }

            // A null failure means the resolver returned a path, which is what the null-forgiving
            // operator relies on.
            workspace = path!.Path;
        }

        // The page budget and cursor travel inside the query, so the host decides where the page
        // ends and what cursor to return.
        var query = new LogDiagnosticQuery(
            applicationRunId, pluginId, generationId, workspace, LogLevels.LevelNamed(minimumLevel),
            sinceTime, untilTime, searchText, page.MaxBytes, page.Cursor);
        LogDiagnosticPage logs;
        // Both stay null on continuation pages, which Report renders as null Data fields with no
        // lifecycle or crash lines.
        ApplicationRunsDiagnostic? runs = null;
        CrashReportList? crashes = null;
        try
        {
            logs = await services.Diagnostics.ReadLogsAsync(context.Owner, query, cancellationToken)
                      .ConfigureAwait(false);

            // The first page restates the lifecycle, so the result is interpretable without a
            // second call; continuation pages keep only the events.
            if (page.Cursor == null)
            {
                runs = await services.Diagnostics.ReadApplicationRunsAsync(cancellationToken)
                          .ConfigureAwait(false);
                crashes = await services.Diagnostics.ReadCrashReportsAsync(cancellationToken)
                             .ConfigureAwait(false);
            }
        }
        catch (NotSupportedException)
        {
            // Any of the three reads may throw this, and the whole request is refused, including
            // any logs already read.
            return services.Refuse(context, target,
                ToolErrors.Unsupported("this host keeps no application log or run records"));
        }
        catch (ArgumentException) when (page.Cursor != null)
        {
            // An ArgumentException counts as a mismatched cursor only when a cursor was sent;
            // without one it is not caught here or below and propagates.
            return services.Refuse(context, target, ToolErrors.InvalidInput(
                "cursor", "belongs to a different request"));
        }
        catch (Exception exception) when (exception is System.IO.IOException or
                                               UnauthorizedAccessException or InvalidOperationException)
        {
            // InvalidOperationException is caught here but not in ReadCrashReportAsync, where it
            // propagates to the caller.
            return services.Refuse(context, target, ToolErrors.IoFailure(
                "The application log", exception.Message));
        }

        return Report(context, target, logs, runs, crashes);
    }

    /// <summary>Reads one crash report. The run listing is read only when the report has a
    /// summary, to say whether the report is a candidate for the previous run.</summary>
    private async ValueTask<AgentToolResult> ReadCrashReportAsync(
        AgentToolExecutionContext context, string path, PageRequest page,
        CancellationToken cancellationToken)
    {
        CrashReportPage? report;
        ApplicationRunsDiagnostic? runs = null;
        try
        {
            report = await services.Diagnostics.ReadCrashReportAsync(
                path, page.MaxBytes, page.Cursor, cancellationToken).ConfigureAwait(false);
            // The run listing is only needed by IsCandidate, which the summary rendering calls.
            if (report?.Summary != null)
            {
                runs = await services.Diagnostics.ReadApplicationRunsAsync(cancellationToken)
                          .ConfigureAwait(false);
            }
        }
        catch (NotSupportedException)
        {
            return services.Refuse(context, path,
                ToolErrors.Unsupported("this host keeps no application log or run records"));
        }
        catch (ArgumentException) when (page.Cursor != null)
        {
            return services.Refuse(context, path, ToolErrors.InvalidInput(
                "cursor", "belongs to a different request"));
        }
        catch (Exception exception) when (exception is System.IO.IOException or
                                               UnauthorizedAccessException)
        {
            return services.Refuse(context, path, ToolErrors.IoFailure(
                "The crash report", exception.Message));
        }

        // A null page means the host found no report at that path; this check sits outside the try
        // so it is reported as missing, not as an I/O failure.
        if (report == null)
        {
            return services.Refuse(context, path, ToolErrors.Missing("Crash report `" + path + "`"));
        }

        var builder = new ToolResultBuilder(
            services.Implementation, context.AvailableTools, path, 32768);
        if (report.Summary is { } summary)
        {
            // The candidate flag is false when runs is null, which is the case whenever the report
            // has no summary.
            var candidate = IsCandidate(runs, summary.Path);
            var json = Json(summary, candidate);
            // The crashing thread is attached to the summary JSON as an index, an optional name
            // and its frames as a string array, or as null when the summary has none.
            json["crashingThread"] = summary.CrashingThread is { } thread
                ? new JsonObject
                {
                    ["index"] = thread.Index,
                    ["name"] = thread.Name,
                    ["frames"] = new JsonArray([.. thread.Frames.Select(
                        frame => (JsonNode)JsonValue.Create(frame)! )])
                }
                : null;
            // The crashReport key is always written, null in the else branch, so consumers can
            // tell a report without a summary from a missing key.
            builder.Data["crashReport"] = json;
            builder.AddLine(Text(summary, candidate));
            if (summary.CrashingThread is { } crashing)
            {
                // The thread header reads like "Crashing thread 3 main:", with the name left out
                // when it is null, and one line per frame follows.
                builder.AddLine(
                    "Crashing thread " + crashing.Index.ToString(CultureInfo.InvariantCulture)
                    + (crashing.Name is null ? string.Empty : " " + crashing.Name) + ":");
                foreach (var frame in crashing.Frames)
                {
                    builder.AddLine(frame);
                }
            }
        }
        else
        {
            builder.Data["crashReport"] = null;
        }

        // The page's raw text appears both in Data and as text lines after any summary lines.
        builder.Data["text"] = report.Text;
        builder.AddLine(report.Text);
        builder.AddEvidence(new ToolEvidence(EvidenceKind.CrashReport, path, true));
        // As in Report, a returned cursor sets the continuation together with truncation, the
        // page-budget reason and the output-limit diagnostic.
        var continuation = report.Cursor;
        if (continuation != null)
        {
            builder.Continuation = continuation;
            builder.Truncated = true;
            builder.IncompleteReason = IncompleteReason.PageBudget;
            builder.Diagnostic = ToolErrors.OutputLimit();
        }

        return builder.Build();
    }

    private AgentToolResult Report(
        AgentToolExecutionContext context, string target, LogDiagnosticPage logs,
        ApplicationRunsDiagnostic? runs, CrashReportList? crashes)
    {
        var builder = new ToolResultBuilder(
            services.Implementation, context.AvailableTools, target, 32768);
        // Run records exist only on the first page; previous is null when the host has no record
        // of an earlier run.
        builder.Data["applicationRuns"] = runs == null
            ? null
            : new JsonObject
            {
                ["current"] = Json(runs.Current),
                ["previous"] = runs.Previous is { } previous ? Json(previous) : null
            };
        // Each listed report carries its candidate flag, worked out from the run listing read
        // alongside it on the same first page.
        builder.Data["crashReports"] = crashes == null
            ? null
            : new JsonObject
            {
                ["reports"] = new JsonArray([.. crashes.Reports.Select(
                    report => (JsonNode)Json(report, IsCandidate(runs, report.Path)))]),
                ["omitted"] = crashes.Omitted
            };
        builder.Data["events"] = new JsonArray([.. logs.Events.Select(found => (JsonNode)Json(found))]);
        builder.Data["oldestAvailable"] = DiagnosticsJson.Time(logs.OldestAvailable);
        builder.Data["newestAvailable"] = DiagnosticsJson.Time(logs.NewestAvailable);
        // The gap flag is passed through as is; by the comment further down it does not make the
        // page incomplete.
        builder.Data["gap"] = logs.Gap;
        builder.Data["filterCoverage"] = new JsonObject
        {
            // The floor is the persisted minimum: below it nothing was written at all.
            ["levelFloor"] = LogLevels.Level(logs.FilterCoverage.LevelFloor),
            ["attributedOnly"] = logs.FilterCoverage.AttributedOnly
        };
        builder.Data["skipped"] = new JsonArray([.. logs.Skipped.Select(
            entry => (JsonNode)JsonValue.Create(entry)! )]);

        // Lifecycle lines appear only when runs was read, so continuation pages start straight
        // with the log coverage lines.
        if (runs != null)
        {
            builder.AddLine("This application run: " + Text(runs.Current));
            builder.AddLine(runs.Previous is { } previousRun
                ? "Previous application run: " + Text(previousRun)
                : "Previous application run: no record.");
        }

        if (crashes != null)
        {
            if (crashes.Reports.Count == 0)
            {
                builder.AddLine("Crash reports: none.");
            }
            else
            {
                builder.AddLine(
                    "Crash reports of the app's programs, from the previous run and the last 7 days:");
            }

            foreach (var report in crashes.Reports)
            {
                builder.AddLine(Text(report, IsCandidate(runs, report.Path)));
                builder.AddEvidence(new ToolEvidence(EvidenceKind.CrashReport, report.Path, true));
            }

            // Omitted counts reports the host left out of the list; the line appears only when at
            // least one was left out.
            if (crashes.Omitted > 0)
            {
                builder.AddLine(crashes.Omitted.ToString(CultureInfo.InvariantCulture)
                                + " older crash reports are not listed.");
            }
        }

        // Both bounds must be present for the range sentence; if either is null the log is
        // reported as empty.
        builder.AddLine(logs.OldestAvailable is { } oldest && logs.NewestAvailable is { } newest
            ? $"The log holds events from {DiagnosticsJson.Time(oldest)} to {DiagnosticsJson.Time(newest)}."
            : "The log holds no events.");
        // The sentence ends with a trailing space when AttributedOnly is false, since the second
        // clause is then empty.
        builder.AddLine(
            "Level floor: " + LogLevels.Level(logs.FilterCoverage.LevelFloor)
            + "; events below it were never written. "
            + (logs.FilterCoverage.AttributedOnly
                ? "Only events that carry the filtered plugin, generation or workspace can match."
                : string.Empty));
        if (logs.Gap)
        {
            builder.AddLine("Gap: log rotation removed the events between the previous page and this one.");
        }

        foreach (var entry in logs.Skipped)
        {
            builder.AddLine("Skipped: " + entry);
        }

        // Evidence cites each log file once. For example, ids "app.log:42" and "app.log:57" both
        // map through FileOf to "app.log", giving one LogFile citation.
        foreach (var file in logs.Events.Select(found => FileOf(found.Id)).Distinct(StringComparer.Ordinal))
        {
            builder.AddEvidence(new ToolEvidence(EvidenceKind.LogFile, file, true));
        }

        // Event lines come after all header, gap and skipped lines, in the order the host returned
        // them.
        foreach (var found in logs.Events)
        {
            builder.AddLine(Text(found));
        }

        if (logs.Events.Count == 0)
        {
            builder.AddLine("No event matches.");
        }

        // A gap means the returned events are genuine. Only damaged event lines make the page
        // incomplete.
        if (logs.Skipped.Count > 0)
        {
            builder.Status = ToolStatus.Partial;
            builder.IncompleteReason = IncompleteReason.SkippedItems;
        }

        // When a cursor is also present, the page-budget reason replaces the skipped-items reason,
        // while the Partial status set above stays.
        var continuation = logs.Cursor;
        if (continuation != null)
        {
            builder.Continuation = continuation;
            builder.Truncated = true;
            builder.IncompleteReason = IncompleteReason.PageBudget;
            builder.Diagnostic = ToolErrors.OutputLimit();
        }

        return builder.Build();
    }

    /// <summary>
    /// Run ids use the "D" format, the same as Text(ApplicationRunDiagnostic), so ids match between
    /// Data and the text lines.
    /// </summary>
    private static JsonObject Json(ApplicationRunDiagnostic run) => new()
    {
        ["runId"] = run.RunId.ToString("D"),
        ["processId"] = run.ProcessId,
        ["started"] = DiagnosticsJson.Time(run.Started),
        ["completed"] = run.Completed,
        ["exitReason"] = run.ExitReason,
        ["attributedPlugin"] = run.AttributedPlugin,
        ["evidence"] = new JsonArray([.. run.Evidence.Select(
            path => (JsonNode)JsonValue.Create(path)! )])
    };

    /// <summary>Whether a crash report is listed among the previous run's candidate crash
    /// reports.</summary>
    private static bool IsCandidate(ApplicationRunsDiagnostic? runs, string path) =>
        runs is not null && runs.CandidateCrashReports.Contains(path, StringComparer.Ordinal);

    /// <summary>
    /// Unlike the log event JSON, null fields here are written as JSON nulls rather than left out,
    /// so every crash report object has the same keys.
    /// </summary>
    private static JsonObject Json(CrashReportSummary report, bool candidate) => new()
    {
        ["path"] = report.Path,
        ["programPath"] = report.ProgramPath,
        ["parentProcess"] = report.ParentProcess,
        ["codeSigningId"] = report.CodeSigningId,
        ["version"] = report.Version,
        ["crashTime"] = DiagnosticsJson.Time(report.CrashTime),
        ["exception"] = report.Exception,
        ["previousRunCandidate"] = candidate,
        ["problem"] = report.Problem
    };

    /// <summary>
    /// Each missing field gets a fallback phrase, so a summary with no program path or version
    /// reads "&lt;path&gt;: unknown program unknown version, started by ...".
    /// </summary>
    private static string Text(CrashReportSummary report, bool candidate)
    {
        var builder = new StringBuilder(report.Path).Append(": ")
            .Append(report.ProgramPath ?? "unknown program").Append(' ')
            .Append(report.Version ?? "unknown version")
            .Append(", started by ").Append(report.ParentProcess ?? "an unknown process")
            .Append(", code signing id ").Append(report.CodeSigningId ?? "unknown")
            .Append(", crashed ")
            .Append(DiagnosticsJson.Time(report.CrashTime) ?? "at an unknown time")
            .Append(", ").Append(report.Exception ?? "no exception recorded");
        if (candidate)
        {
            builder.Append(", candidate for the previous run");
        }

        // The problem note is added after the candidate note and closes the sentence; without a
        // problem the line has no final period.
        return report.Problem is { } problem
            ? builder.Append(". Summary unavailable: ").Append(problem).ToString()
            : builder.ToString();
    }

    /// <summary>
    /// Optional parts are appended only when present and the line always ends with a period, for
    /// example "&lt;run id&gt;, process 412, started &lt;time&gt;, completed."
    /// </summary>
    private static string Text(ApplicationRunDiagnostic run)
    {
        var builder = new StringBuilder(run.RunId.ToString("D"))
            .Append(", process ").Append(run.ProcessId.ToString(CultureInfo.InvariantCulture))
            .Append(", started ").Append(DiagnosticsJson.Time(run.Started))
            .Append(run.Completed ? ", completed" : ", not completed");
        if (run.ExitReason is { } reason)
        {
            builder.Append(", exit reason: ").Append(reason);
        }

        if (run.AttributedPlugin is { } attributed)
        {
            builder.Append(", attributed to ").Append(attributed);
        }

        if (run.Evidence.Count > 0)
        {
            builder.Append(", evidence: ").Append(string.Join("; ", run.Evidence));
        }

        return builder.Append('.').ToString();
    }

    /// <summary>
    /// Optional event fields are left out of the object when null, so consumers must test for the
    /// key; id, time, level and message are always present.
    /// </summary>
    private static JsonObject Json(LogEvent found)
    {
        var json = new JsonObject
        {
            ["id"] = found.Id,
            ["time"] = DiagnosticsJson.Time(found.Time),
            ["level"] = LogLevels.Level(found.Level)
        };
        if (found.Source is { } source)
        {
            json["source"] = source;
        }

        if (found.PluginId is { } plugin)
        {
            json["pluginId"] = plugin;
        }

        if (found.GenerationId is { } generation)
        {
            json["generationId"] = generation.ToString("D");
        }

        if (found.Owner is { } owner)
        {
            json["owner"] = DiagnosticsJson.Owner(owner);
        }

        if (found.Workspace is { } workspace)
        {
            json["workspace"] = workspace;
        }

        json["message"] = found.Message;
        if (found.Exception is { } exception)
        {
            json["exception"] = exception;
        }

        return json;
    }

    /// <summary>
    /// Produces "&lt;time&gt; &lt;level&gt; &lt;source&gt;: &lt;message&gt; [id &lt;id&gt;, plugin
    /// ..., generation ..., ...]", with any exception text on the following line.
    /// </summary>
    private static string Text(LogEvent found)
    {
        var builder = new StringBuilder(DiagnosticsJson.Time(found.Time)).Append(' ')
            .Append(LogLevels.Level(found.Level));
        if (found.Source is { } source)
        {
            builder.Append(' ').Append(source);
        }

        builder.Append(": ").Append(found.Message).Append(" [id ").Append(found.Id);
        if (found.PluginId is { } plugin)
        {
            builder.Append(", plugin ").Append(plugin);
        }

        if (found.GenerationId is { } generation)
        {
            builder.Append(", generation ").Append(generation.ToString("D"));
        }

        if (found.Owner is { } owner)
        {
            builder.Append(", ").Append(DiagnosticsJson.OwnerText(owner));
        }

        if (found.Workspace is { } workspace)
        {
            builder.Append(", workspace ").Append(workspace);
        }

        builder.Append(']');
        return found.Exception is { } exception
            ? builder.Append('\n').Append(exception).ToString()
            : builder.ToString();
    }

    /// <summary>The part of an event's id before its last colon, cited as the event's
    /// evidence.</summary>
    private static string FileOf(string eventId)
    {
        // A separator at index 0 or no colon at all leaves the id whole. For example,
        // "logs/a.log:17" gives "logs/a.log", while ":17" stays ":17".
        var separator = eventId.LastIndexOf(':');
        return separator > 0 ? eventId[..separator] : eventId;
    }
}
