/*
 * Answers a control peer's three diagnostic read requests from the host diagnostics service and
 * sends each answer back over the link, tied to the request's id. HandleAsync dispatches on
 * message type and throws for any type outside the set that Handles checks, so callers test
 * Handles first. The summary comes from ReadAsync, log pages from LogsAsync, and crash pages
 * straight from the host. Both paged reads cap a page at PageBytes and pass the peer's cursor
 * through, returning the host's next cursor.
 */
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>One control peer's reads of the host's diagnostics, logs and crash
/// reports. The requests are selected by message type.</summary>
internal sealed class RemoteDiagnosticReads(IHostDiagnostics diagnostics, RemoteLink link)
{
    /// <summary>
    /// 256 * 1024 = 262,144 bytes, the byte limit sent for both log and crash pages.
    /// </summary>
    internal const int PageBytes = 256 * 1024;
    /// <summary>
    /// Passed as the conversation owner on every log read.
    /// </summary>
    internal static readonly ConversationOwner Reader = new(Guid.Empty);
    /// <summary>
    /// The ordinal comparer makes matching case-sensitive, so "Logs.read" is not handled.
    /// </summary>
    private static readonly HashSet<string> Types = new(StringComparer.Ordinal)
    {
        "diagnostics.read", "logs.read",
        "crash.read",
    };

    public static bool Handles(string type) => Types.Contains(type);

    public async Task HandleAsync(string from, RemoteMessage message,
        CancellationToken cancellationToken)
    {
        switch (message.Type)
        {
            case "diagnostics.read":
                await ReplyAsync(from, message, "diagnostics",
                        await ReadAsync(cancellationToken).ConfigureAwait(false),
                        cancellationToken)
                    .ConfigureAwait(false);
                return;
            case "logs.read":
                await ReplyAsync(from, message, "logs",
                        await LogsAsync(message.Read<RemoteLogsRead>(), cancellationToken)
                            .ConfigureAwait(false),
                        cancellationToken)
                    .ConfigureAwait(false);
                return;
            case "crash.read":
                var read = message.Read<RemoteCrashRead>();
                // A null page from the host means the path is no longer listed, and it becomes a
                // KeyNotFoundException instead of an empty reply.
                var page = await HostAsync(() => diagnostics.ReadCrashReportAsync(
                        read.Path, PageBytes, read.Cursor, cancellationToken))
                    .ConfigureAwait(false)
                    ?? throw new KeyNotFoundException(
                        "That Harness no longer lists this crash report.");
                await ReplyAsync(from, message, "crash",
                        new RemoteCrashPage(page.Text, page.Cursor), cancellationToken)
                    .ConfigureAwait(false);
                return;
            // Reached only for types outside the set, i.e. when the caller skipped Handles.
            default:
                throw new ArgumentException(
                    $"The request type {message.Type} is not a diagnostics request.");
        }
    }

    internal async Task<RemoteDiagnostics> ReadAsync(CancellationToken cancellationToken)
    {
        // This read sits outside the try below, so a NotSupportedException here propagates to the
        // caller.
        var plugins = await diagnostics.ReadPluginsAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        ApplicationRunsDiagnostic? runs = null;
        CrashReportList crashes = new([], 0);
        // Both reads share one try, so if the runs read throws NotSupportedException the crash
        // read is skipped too, leaving runs null and an empty list with zero omitted; if only the
        // crash read throws, the runs already read are kept.
        try
        {
            runs = await diagnostics.ReadApplicationRunsAsync(cancellationToken)
                .ConfigureAwait(false);
            crashes = await diagnostics.ReadCrashReportsAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (NotSupportedException) { }

        IReadOnlyList<RemotePluginState> states = [.. plugins.Plugins.Select(plugin =>
            new RemotePluginState(
                plugin.Id,
                plugin.CoreRole,
                [.. plugin.InstalledCandidates.Select(candidate => candidate.Version)],
                plugin.SelectedCandidate?.Version,
                plugin.Running?.Candidate.Version,
                plugin.Running?.BuildIdentity,
                plugin.Lifecycle,
                plugin.Reason))];
        IReadOnlyList<RemoteCrashSummary> reports = [.. crashes.Reports.Select(report =>
            new RemoteCrashSummary(
                report.Path, report.ProgramPath, report.Version, report.CrashTime,
                report.Exception, report.Problem))];
        // Run turns a missing runs diagnostic into null current and previous runs.
        return new RemoteDiagnostics(states, Run(runs?.Current), Run(runs?.Previous),
            reports, crashes.Omitted);
    }

    private async Task<RemoteLogs> LogsAsync(RemoteLogsRead read,
        CancellationToken cancellationToken)
    {
        // A level the Harness cannot parse is the requester's fault, said
        // plainly rather than as a coerced minimum.
        if (!Enum.TryParse<LogLevel>(read.MinimumLevel, ignoreCase: false, out var level)
            || !Enum.IsDefined(level) || level == LogLevel.None
            || int.TryParse(read.MinimumLevel, out _))
        {
            // Enum.TryParse alone would accept numeric text such as "4" or an undefined "99", so
            // any text that parses as an int is refused. None is also refused, and matching is
            // case-sensitive, so "error" fails.
            throw new ArgumentException(
                $"{read.MinimumLevel} is not a log level: use Error, Warning, Information or Debug.");
        }

        // Blank plugin id and text are sent as null rather than as filters.
        var page = await HostAsync(() => diagnostics.ReadLogsAsync(Reader,
                new LogDiagnosticQuery(
                    ApplicationRunId: read.RunId,
                    PluginId: string.IsNullOrWhiteSpace(read.PluginId) ? null : read.PluginId,
                    GenerationId: null, Workspace: null,
                    MinimumLevel: level, From: null, To: null,
                    Text: string.IsNullOrWhiteSpace(read.Text) ? null : read.Text,
                    MaxBytes: PageBytes,
                    Cursor: read.Cursor),
                cancellationToken))
            .ConfigureAwait(false);
        IReadOnlyList<RemoteLogEvent> events = [.. page.Events.Select(item =>
            new RemoteLogEvent(item.Id, item.Time, item.Level.ToString(), item.Source,
                item.PluginId, item.Message, item.Exception))];
        // Returns the next cursor, the gap flag and the level floor the host's filter covered, as
        // text.
        return new RemoteLogs(events, page.Cursor, page.Gap,
            page.FilterCoverage.LevelFloor.ToString());
    }

    /// <summary>
    /// Only NotSupportedException is rewrapped. Cancellation and every other exception pass through
    /// unchanged, and ReadAsync's reads do not go through here.
    /// </summary>
    private static async Task<T> HostAsync<T>(Func<Task<T>> read)
    {
        try
        {
            return await read().ConfigureAwait(false);
        }
        // A host that cannot meet a well-formed request answers it as an
        // invalid operation rather than as an unsupported one.
        catch (NotSupportedException exception)
        {
            throw new InvalidOperationException(exception.Message, exception);
        }
    }

    private static RemoteRun? Run(ApplicationRunDiagnostic? run) => run is null ? null
        : new RemoteRun(run.RunId, run.Started, run.Completed, run.ExitReason,
            run.AttributedPlugin);

    /// <summary>
    /// The request's id goes with the reply so the peer can pair it with its request.
    /// </summary>
    private Task ReplyAsync(string to, RemoteMessage request, string type, object body,
        CancellationToken cancellationToken) =>
        link.SendAsync(to, type, body, request.Id, cancellationToken);
}
