/*
 * Immutable records that carry a diagnostics snapshot from the remote side: each plugin's state,
 * the current and previous run, and summarised crash reports. Being records, they compare by
 * value.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Remote
{
    /// <summary>
    /// One plugin's reported state — what it claims to be and what this core role hosts.
    /// </summary>
    public sealed record RemotePluginState(
        string Id, string CoreRole, IReadOnlyList<string> Installed, string? Selected,
        string? Running, string? BuildIdentity, string Lifecycle, string? Reason);

    /// <summary>A run as the remote body says it stands.</summary>
    public sealed record RemoteRun(Guid RunId, DateTimeOffset Started, bool Completed, string? ExitReason, string? AttributedPlugin);

    /// <summary>One crash report, summarised.</summary>
    public sealed record RemoteCrashSummary(string Path, string? ProgramPath, string? Version, DateTimeOffset? CrashTime, string Exception, string Problem);

    /// <summary>
    /// Bundles the snapshot. Current and Previous are nullable, and OmittedCrashReports is a count
    /// kept separately from the CrashReports list.
    /// </summary>
    public sealed record RemoteDiagnostics(
        IReadOnlyList<RemotePluginState> Plugins, RemoteRun? Current, RemoteRun? Previous,
        IReadOnlyList<RemoteCrashSummary> CrashReports, int OmittedCrashReports);
}
