/*
 * Turns planned file edits into per-item outcomes and one overall tool status. Callers fill each
 * PlannedEdit and set Problem when an item cannot go ahead. ApplyAsync either reports every item
 * without writing anything, or sends all items as one conditional batch write and maps each result
 * back by position. CallStatus then folds the outcomes into a single status.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// Holds one mutable edit plan. Target names the item in diagnostics, and Field names the input
/// field blamed in invalid-input messages.
/// </summary>
internal sealed class PlannedEdit(string target, string field)
{
    public string Target { get; } = target;

    public string Field { get; } = field;

    public string? Path { get; set; }

    public ToolDiagnostic? Problem { get; set; }

    public string? ExpectedHash { get; set; }

    public string? BeforeHash { get; set; }

    public byte[]? Content { get; set; }

    public bool CreateParents { get; set; }

    public int? Replacements { get; set; }

    public bool Existed { get; set; }
}

internal sealed record EditOutcome(
    string Status,
    ToolDiagnostic? Diagnostic,
    string? BeforeHash,
    string? AfterHash)
{
    /// <summary>
    /// Only "applied" counts as a change. Succeeded also accepts "unchanged", so a write that left
    /// the file as it was still counts as a success.
    /// </summary>
    public bool Changed => string.Equals(Status, "applied", StringComparison.Ordinal);

    public bool Succeeded => Changed || string.Equals(Status, "unchanged", StringComparison.Ordinal);
}

internal static class EditBatch
{
    public static async Task<IReadOnlyList<EditOutcome>> ApplyAsync(
        IFileScope scope,
        IReadOnlyList<PlannedEdit> plans,
        CancellationToken cancellationToken)
    {
        // A single problem blocks the whole batch and nothing is written. Items with a problem get
        // a status from StatusOf, and the rest are marked not-attempted.
        if (plans.Any(plan => plan.Problem != null))
        {
            var skipped = new List<EditOutcome>();
            skipped.AddRange(plans.Select(plan => plan.Problem is { } problem
                ? new EditOutcome(StatusOf(problem), problem, plan.BeforeHash, null)
                : new EditOutcome("not-attempted", ToolErrors.NotAttempted(plan.Target), plan.BeforeHash, null)));
            return skipped;
        }

        // Past the problem check, every plan must have Path and Content set. Results are read back
        // by index, so batch.Items is taken to be in plan order.
        var batch = await scope.WriteConditionalBatchAsync(
            plans.Select(plan => new ConditionalFileWrite(
                plan.Path!, plan.ExpectedHash, plan.Content!, plan.CreateParents, null)).ToList(),
            cancellationToken).ConfigureAwait(false);
        return plans.Select((plan, index) => Map(plan, batch.Items[index])).ToList();
    }

    /// <summary>
    /// All succeeded gives Succeeded. Otherwise any change gives Partial, for example one applied
    /// and one conflict. With no change, any Failed diagnostic gives Failed, and anything else
    /// gives Refused.
    /// </summary>
    public static ToolStatus CallStatus(IReadOnlyList<EditOutcome> outcomes) =>
        outcomes.All(outcome => outcome.Succeeded)
            ? ToolStatus.Succeeded
            : outcomes.Any(outcome => outcome.Changed)
                ? ToolStatus.Partial
                : outcomes.Any(outcome => outcome.Diagnostic?.Status == ToolStatus.Failed)
                    ? ToolStatus.Failed
                    : ToolStatus.Refused;

    /// <summary>
    /// A stale-state problem is labelled a conflict, matching how Map labels a conflicting write.
    /// </summary>
    private static string StatusOf(ToolDiagnostic problem) =>
        string.Equals(problem.Code, "stale-state", StringComparison.Ordinal)
            ? "conflict"
            : problem.Status == ToolStatus.Failed ? "failed" : "refused";

    /// <summary>
    /// Only applied and unchanged items carry an after-hash. Every other outcome keeps just the
    /// before-hash reported by the batch.
    /// </summary>
    private static EditOutcome Map(PlannedEdit plan, ConditionalWriteItem item) => item.Outcome switch
    {
        ConditionalWriteOutcome.Applied => new EditOutcome("applied", null, item.BeforeHash, item.AfterHash),
        ConditionalWriteOutcome.Unchanged => new EditOutcome("unchanged", null, item.BeforeHash, item.AfterHash),
        ConditionalWriteOutcome.Conflict => new EditOutcome("conflict", ToolErrors.StaleState(plan.Target), item.BeforeHash, null),
        ConditionalWriteOutcome.Refused => new EditOutcome("refused", Refusal(plan, item), item.BeforeHash, null),
        ConditionalWriteOutcome.Failed => new EditOutcome("failed", ToolErrors.IoFailure(plan.Target, item.Reason ?? "the write failed"), item.BeforeHash, null),
        _ => new EditOutcome("not-attempted", ToolErrors.NotAttempted(plan.Target), item.BeforeHash, null),
    };

    /// <summary>
    /// Any refusal kind not matched here becomes a plain denial for the target.
    /// </summary>
    private static ToolDiagnostic Refusal(PlannedEdit plan, ConditionalWriteItem item) => item.Refusal switch
    {
        ConditionalWriteRefusal.NotRegularFile => ToolErrors.InvalidInput(plan.Field, "is not a regular file"),
        ConditionalWriteRefusal.ParentMissing => ToolErrors.InvalidInput(plan.Field, "is in a folder that does not exist; set createParents to create it"),
        ConditionalWriteRefusal.DuplicatePath => ToolErrors.InvalidInput(plan.Field, "names the same file as another item"),
        ConditionalWriteRefusal.RequestTooLarge => ToolErrors.TooLarge(plan.Target, "16 MiB extension request"),
        _ => ToolErrors.Denied(plan.Target),
    };
}
