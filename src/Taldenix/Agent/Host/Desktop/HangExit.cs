using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Serilog;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// One record of what a hang cost: which thread stopped answering, for how long, and what was running.
/// </summary>
/// <param name="Kind">The thread whose heartbeat stopped; see <see cref="HangKind"/>.</param>
/// <param name="StuckFor">How long the heartbeat had been stale when the watchdog gave up.</param>
/// <param name="WorkItem">
/// The work item that was running, or <see langword="null"/> when it is not known.
/// </param>
/// <param name="Owner">
/// Which plugin owns the stuck work, or <see langword="null"/> when no plugin was attributed.
/// </param>
/// <param name="Evidence">Extra lines for the log about where the work was stuck.</param>
internal sealed record HangReport(
    HangKind Kind,
    TimeSpan StuckFor,
    string? WorkItem,
    PluginWorkOwner? Owner,
    IReadOnlyList<string> Evidence)
{
    /// <summary>
    /// The plugin the hang is reported under, or <see langword="null"/> when no plugin was involved.
    /// </summary>
    internal string? PluginLabel => Owner is null ? null : $"{Owner.PluginId} {Owner.Version}";
}

/// <summary>
/// The production path for an unanswered hang: logs where the work was stuck and ends the process so
/// the agent can be restarted.
/// </summary>
/// <remarks>
/// Before the exit, the hang is recorded against the attributed plugin in the plugin load log, bounded
/// by <see cref="RecordDeadline"/>. Plugins are not disposed: the hung thread is usually the one such a
/// call would queue behind, so attempting it would only replace a detected hang with an undetected one.
/// </remarks>
internal sealed class HangExit : IHangExit
{
    /// <summary>
    /// How long recording the hang may take before the exit goes ahead anyway.
    /// </summary>
    internal static readonly TimeSpan RecordDeadline = TimeSpan.FromSeconds(3);

    private readonly ForcedExit forcedExit;
    private readonly PluginWorkAttribution attribution;

    public HangExit(ForcedExit forcedExit, PluginWorkAttribution attribution)
    {
        this.forcedExit = forcedExit;
        this.attribution = attribution;
    }

    public void Exit(HangReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        Log.Error(
            "Restarting after the {HangKind} stopped responding for {StuckFor}; work item {WorkItem}; plugin {AttributedPlugin}; evidence {Evidence}",
            report.Kind,
            report.StuckFor,
            report.WorkItem ?? "unknown",
            report.PluginLabel ?? "none",
            report.Evidence);

        if (report.Owner is { } owner)
        {
            // The token asks the recording to stop, and the Wait timeout below caps the exit's
            // wait even when the recording ignores the token.
            using var deadline = new CancellationTokenSource(RecordDeadline);

            try
            {
                // Blocks the calling thread on purpose. A Wait that gives up leaves the recording
                // running while the process exits.
                if (!attribution.RecordHangAsync(owner, deadline.Token).Wait(RecordDeadline))
                {
                    Log.Warning(
                        "Recording the hang of plugin {PluginId} did not finish within {Deadline}",
                        owner.PluginId,
                        RecordDeadline);
                }
            }
            catch (Exception failure)
            {
                // The exit goes ahead without the record.
                Log.Warning(
                    "The hang of plugin {PluginId} could not be recorded in the plugin load log: {ErrorDetails}",
                    owner.PluginId,
                    LiveDiagnostics.ExceptionText(failure));
            }
        }

        // Reached on every path, whether the record was written, timed out, failed, or there was
        // no owner.
        forcedExit.Exit("UiHang", true, report.PluginLabel, report.Evidence);
    }
}
