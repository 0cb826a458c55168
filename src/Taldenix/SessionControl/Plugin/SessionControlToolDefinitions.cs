/*
 * Flattens an SDK worker options snapshot into plain records for a session-control report. Each
 * connection becomes a connection result with its slot counts, optional account usage holding
 * quota windows and credit balances, and its models with reasoning levels. Mapping runs top-down
 * from From through Connection, Usage, Quota, Credit and Model, and each step is a pure projection
 * with no shared state.
 */
using System.Text.Json;
using Taldenix.Agent.Plugin;

namespace Taldenix.SessionControl.Plugin;

/// <summary>
/// The compact worker option report: connections, slots, account usage, and configured models.
/// </summary>
internal static class WorkerOptionsReport
{
    internal static WorkerOptionsResult From(Taldenix.Agent.Sdk.WorkerOptionsSnapshot snapshot) =>
        new(snapshot.Connections.Select(Connection).ToArray());

    private static WorkerConnectionResult Connection(Taldenix.Agent.Sdk.WorkerConnectionOptions connection) => new(
        connection.ConnectionId,
        connection.ProviderId,
        connection.DisplayName,
        connection.Available,
        connection.Diagnostic,
        connection.MaximumWorkers,
        connection.OccupiedSlots,
        connection.FreeSlots,
        Usage(connection.AccountUsage),
        connection.Models.Select(Model).ToArray());

    /// <summary>
    /// Yields null only when the connection reports no usage at all. If usage exists but its
    /// snapshot is missing, quotas and credits become empty arrays instead of null.
    /// </summary>
    private static WorkerUsageResult? Usage(Taldenix.Agent.Sdk.WorkerAccountUsage? usage) =>
        usage is null ? null : new(
            usage.State,
            usage.Diagnostic,
            usage.Snapshot?.Quotas.Select(Quota).ToArray() ?? [],
            usage.Snapshot?.Credits.Select(Credit).ToArray() ?? []);

    private static WorkerQuotaResult Quota(Taldenix.Agent.Sdk.Inference.LlmQuotaWindow window) => new(
        window.Id,
        window.DisplayName,
        window.Remaining,
        window.RemainingFraction,
        window.Unit,
        window.ResetsAt,
        window.State);

    private static WorkerCreditResult Credit(Taldenix.Agent.Sdk.Inference.LlmCreditBalance balance) => new(
        balance.Id,
        balance.DisplayName,
        balance.Remaining,
        balance.Unit,
        balance.HasCredits,
        balance.IsUnlimited,
        balance.ExpiresAt);

    private static WorkerModelResult Model(Taldenix.Agent.Sdk.ModelChoice model) => new(
        model.ModelId,
        model.DisplayName,
        model.MaxContextTokens,
        Levels(model.Capabilities));

    private static IReadOnlyList<string> Levels(Taldenix.Agent.Sdk.Inference.LlmProviderCapabilities? capabilities)
    {
        // Missing capabilities or an empty level list give an empty list, never null.
        if (capabilities is null || capabilities.ReasoningLevels.Count == 0) return Array.Empty<string>();

        var levels = capabilities.ReasoningLevels;
        // Known levels keep the order of LlmReasoningLevel.Known rather than the provider's order,
        // and only those the provider actually lists are kept.
        var known = Taldenix.Agent.Sdk.Inference.LlmReasoningLevel.Known
            .Where(levels.Contains)
            .Select(level => level.Value)
            .ToArray();
        // Provider-specific levels follow the known ones, sorted ordinally so the output is
        // stable. For example, "beta" and "Alpha" come out as "Alpha", "beta", because ordinal
        // comparison puts uppercase before lowercase.
        var provider = levels.Where(level => !level.IsKnown).Select(level => level.Value)
            .Order(StringComparer.Ordinal).ToArray();
        return [.. known, .. provider];
    }
}

internal sealed record WorkerOptionsResult(IReadOnlyList<WorkerConnectionResult> Connections);

internal sealed record WorkerConnectionResult(
    string ConnectionId,
    string ProviderId,
    string DisplayName,
    bool Available,
    string? Diagnostic,
    int? MaximumWorkers,
    int OccupiedSlots,
    int? FreeSlots,
    WorkerUsageResult? AccountUsage,
    IReadOnlyList<WorkerModelResult> Models);

internal sealed record WorkerUsageResult(
    Taldenix.Agent.Sdk.AccountUsageState State,
    string? Diagnostic,
    IReadOnlyList<WorkerQuotaResult> Quotas,
    IReadOnlyList<WorkerCreditResult> Credits);

internal sealed record WorkerQuotaResult(
    string Id,
    string DisplayName,
    decimal? Remaining,
    double? RemainingFraction,
    string? Unit,
    DateTimeOffset? ResetsAt,
    Taldenix.Agent.Sdk.Inference.LlmQuotaState State);
