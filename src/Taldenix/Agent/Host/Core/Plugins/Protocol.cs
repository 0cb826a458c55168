/*
 * Declares three plain types with no logic of their own: an exception tagged with an operation id,
 * and two immutable records holding store version state and switch progress.
 */
using System;
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;
namespace Taldenix.Agent.Host.Core.Plugins
{
    /// <summary>
    /// The message is fixed, so conflicts differ only by the OperationId captured from the
    /// constructor.
    /// </summary>
    internal sealed class CoreUpgradeConflictException(Guid operationId) : InvalidOperationException("Another core upgrade request was admitted under this request key.") { internal Guid OperationId { get; } = operationId; }
    internal sealed record MemoryStoreVersionState(Taldenix.Agent.Sdk.CoreDataStoreState SelectedStore, RetainedCorePackage Current, RetainedCorePackage? Previous, Taldenix.Agent.Sdk.CoreStoreOpeningReceipt LastOpen, CandidateKey? RemovalIntent);
    /// <summary>
    /// Done, Total, Outcome and Reason are nullable, so one progress value may omit counts or a
    /// result.
    /// </summary>
    public sealed record CoreSwitchProgress(Guid OperationId, string RoleId, string Incoming, string? Fallback, string Label, CoreSwitchStep Step, long? Done, long? Total, CoreSwitchOutcome? Outcome, string? Reason) { public const int StepCount = 9; }
}
