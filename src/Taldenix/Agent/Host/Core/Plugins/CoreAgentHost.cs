/*
 * Merges per-role store activation evidence from two states and makes independent copies of that
 * evidence. Merge concatenates the earlier and later stores, groups them by role ID, and keeps one
 * observation per role. Within a role, a later observation usually replaces an earlier one, but a
 * writer-receipt mismatch is protected: only another mismatch can replace it, and only under the
 * conditions checked in Select. CoreStoreEvidenceCopy rebuilds each evidence record and its nested
 * values and collections as new instances. The records at the end carry startup input, recovery
 * decisions and bootstrap results.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed record CoreActivationStoreState(
    ImmutableArray<CoreStoreActivationEvidence> Stores)
{
    internal static CoreActivationStoreState Empty { get; } = new(
        ImmutableArray<CoreStoreActivationEvidence>.Empty);

    /// <summary>
    /// GroupBy keeps source order within each group, so Select sees a role's earlier observations
    /// before its later ones. Roles are matched by exact ordinal comparison, so "Store" and "store"
    /// stay separate.
    /// </summary>
    internal static CoreActivationStoreState Merge(
        CoreActivationStoreState earlier,
        CoreActivationStoreState later)
        =>
            new(earlier.Stores
                .Concat(later.Stores)
                .GroupBy(item => item.RoleId, StringComparer.Ordinal)
                .Select(Select)
                .ToImmutableArray());

    /// <summary>
    /// Walks a role's observations in order and keeps the last one that passes both filters. The
    /// first item is always taken because nothing is selected yet.
    /// </summary>
    private static CoreStoreActivationEvidence Select(
        IEnumerable<CoreStoreActivationEvidence> observations)
    {
        CoreStoreActivationEvidence? selected = null;
        foreach (var item in observations)
        {
            // When the kept observation has no candidate and is a mismatch with a receipt R, a
            // later item replaces it only if it has a candidate and its receipt also equals R.
            if (selected is { Candidate: null })
            {
                var receipt = selected.Evidence?.Kind
                    == CoreStoreEvidenceKind.WriterReceiptMismatch
                    ? selected.Evidence.Receipt
                    : null;
                if (receipt is not null
                    && (item.Candidate is null
                        || item.Evidence.Receipt != receipt))
                {
                    continue;
                }
            }

            // A mismatch is never replaced by a non-mismatch. For example, a mismatch followed by
            // a successful open keeps the mismatch, while a success followed by a mismatch ends
            // with the mismatch.
            if (item.Evidence.Kind != CoreStoreEvidenceKind.WriterReceiptMismatch
                && selected?.Evidence.Kind
                    == CoreStoreEvidenceKind.WriterReceiptMismatch)
            {
                continue;
            }

            selected = item;
        }

        // Every group holds at least one item, and the first item is always assigned, so selected
        // is non-null here.
        return selected!;
    }
}

internal static class CoreStoreEvidenceCopy
{
    internal static CoreStoreOpeningEvidence Evidence(
        CoreStoreOpeningEvidence value)
        =>
            new(
                value.Kind,
                Store(value.Store),
                value.BeforeImageFingerprint,
                value.ObservedImageFingerprint,
                Structure(value.Structure),
                Receipt(value.Receipt),
                value.ErrorCode,
                value.Message,
                value.OutputPath);

    /// <summary>
    /// Both migration collections are rebuilt element by element, so the copy does not hold the
    /// source's collection instances.
    /// </summary>
    private static CoreStoreStructureEvidence? Structure(
        CoreStoreStructureEvidence? value)
        =>
            value is null
                ? null
                : new(
                    value.Engine,
                    value.ReaderBuildId,
                    [.. value.AppliedMigrations],
                    [.. value.KnownMigrations],
                    value.ReadableFrom);

    internal static CoreStoreOpeningReceipt? Receipt(
        CoreStoreOpeningReceipt? value)
        =>
            value is null
                ? null
                : new(
                    Store(value.Store)!,
                    new CoreStoreVersion(
                        value.Writer.PluginId,
                        value.Writer.Version,
                        value.Writer.PackageFingerprint),
                    value.BackendBuildId,
                    value.OperationId,
                    value.AttemptId);

    internal static CoreDataStoreState? Store(CoreDataStoreState? value)
        =>
            value is null
                ? null
                : new(value.Location, value.Revision);

    internal static CandidateKey Candidate(CandidateKey value)
        => new(value.PluginId, value.Version, value.SourceLocation);

    /// <summary>
    /// Copies the candidate, each required role binding and the opening evidence into one new
    /// activation record. A null candidate stays null.
    /// </summary>
    internal static CoreStoreActivationEvidence Capture(
        string roleId,
        CandidateKey? candidate,
        ImmutableArray<CoreRoleCandidate> required,
        CoreStoreOpeningEvidence evidence)
        =>
            new(
                roleId,
                candidate is null ? null : Candidate(candidate),
                required.Select(binding => new CoreRoleCandidate(
                    binding.RoleId,
                    Candidate(binding.Candidate))).ToArray().ToImmutableArray(),
                Evidence(evidence));
}

internal sealed record CoreStoreRecoveryDecision(
    CoreStoreRecoveryKind Kind,
    ImmutableArray<CoreRoleCandidate> Effective,
    CoreUpgradeDiagnostic? Diagnostic);

public sealed record CoreStartupContext(
    long Revision,
    Guid? SessionId = null,
    Guid? ExecutionContextId = null)
{
    /// <summary>
    /// Defaults to an initialized empty array instead of a default ImmutableArray, which would
    /// throw when enumerated.
    /// </summary>
    public ImmutableArray<string> OptionalRoles { get; init; } = [];
}

/// <summary>
/// Keeps a separate code next to the exception message, so callers can branch on Code without
/// parsing the message text.
/// </summary>
internal sealed class CoreStoreActivationFailure(
    string code,
    string message) : IOException(message)
{
    internal string Code { get; } = code;
}

internal sealed record CoreBootstrapResult(
    bool Ready,
    CoreUpgradeOperation Operation,
    ImmutableArray<CoreUpgradeDiagnostic> Failures,
    CoreActivationStoreState StoreState);
