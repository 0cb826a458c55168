/*
 * Works out which core plugin candidates are enabled and which may serve as recovery fallbacks,
 * using the catalog's disabled and fallback markers plus the memory versions that must stay
 * enabled. ReadAsync and ReadFallbackAsync await catalog and memory-version initialization, then
 * return predicates that consult them on each call. SkipDisabledAsync uses both predicates and a
 * discovery scan to swap each disabled role binding for the first usable alternative.
 * DisableFailedAsync switches off failed candidates in one batch but keeps any candidate that is
 * the last enabled provider of a required role.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// A disabled core candidate stays installed on disk but is not loaded. Required roles always
/// keep an enabled candidate; optional roles may be left without one.
/// </summary>
public sealed class CoreCandidateEnablement
{
    private readonly PluginCatalog catalog;
    private readonly PluginDiscovery discovery;
    private readonly CoreRolePolicies policies;
    private readonly PluginHostOptions paths;
    private readonly CoreMemoryStoreVersions memoryVersions;

    /// <summary>Creates the enablement over the catalog, discovery, role policies and memory versions.</summary>
    /// <param name="catalog">The catalog holding the disabled and fallback markers.</param>
    /// <param name="discovery">Active discovery, whose candidate list the resolver must cover.</param>
    /// <param name="policies">Which roles are required and the bundled fallback per role.</param>
    /// <param name="paths">Tells which candidates the user installed rather than bundled.</param>
    /// <param name="memoryVersions">Which memory versions must be kept enabled.</param>
    public CoreCandidateEnablement(
        PluginCatalog catalog,
        PluginDiscovery discovery,
        CoreRolePolicies policies,
        PluginHostOptions paths,
        CoreMemoryStoreVersions memoryVersions)
    {
        this.catalog = catalog;
        this.discovery = discovery;
        this.policies = policies;
        this.paths = paths;
        this.memoryVersions = memoryVersions;
    }

    /// <summary>
    /// The returned predicate reads the catalog when it is called, not when it is built, and a
    /// protected memory version counts as enabled even if the catalog marks it disabled.
    /// </summary>
    internal async Task<Func<CandidateKey, bool>> ReadAsync(CancellationToken cancellationToken)
    {
        await catalog.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await memoryVersions.InitializeAsync(cancellationToken).ConfigureAwait(false);
        return candidate =>
            memoryVersions.Protects(candidate) || !catalog.IsCoreCandidateDisabled(candidate);
    }

    internal async Task<Func<CandidateKey, bool>> ReadFallbackAsync(CancellationToken cancellationToken)
    {
        await catalog.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await memoryVersions.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // A candidate may act as a fallback if it is a protected memory version, if it is bundled
        // rather than user-installed, or if the catalog marks it as a fallback. So a
        // user-installed candidate without the marker answers false.
        return candidate =>
            memoryVersions.Protects(candidate)
            || !paths.IsUserInstalled(candidate)
            || catalog.IsCoreCandidateFallback(candidate);
    }

    internal async Task RequireSourceMutableAsync(string? sourceLocation, CancellationToken cancellationToken)
    {
        await memoryVersions.InitializeAsync(cancellationToken).ConfigureAwait(false);
        memoryVersions.RequireSourceMutable(sourceLocation);
    }

    internal async Task SetFallbackAsync(CandidateKey candidate, bool fallback, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // This check runs before any initialization, so a request for a bundled candidate fails
        // without touching the catalog.
        if (!paths.IsUserInstalled(candidate))
        {
            throw new InvalidOperationException($"Core candidate {candidate.PluginId} {candidate.Version} is bundled and always a fallback.");
        }

        await catalog.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await memoryVersions.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Only switching fallback off is refused for a protected memory version; switching it on
        // goes through.
        if (!fallback && memoryVersions.Protects(candidate))
        {
            throw new InvalidOperationException("Memory " + candidate.Version + " is kept until the new version opens the selected store and its dependencies release it.");
        }

        await catalog.SetCoreFallbackAsync(candidate, fallback, cancellationToken).ConfigureAwait(false);
        Log.Information("Core candidate {PluginId} {Version} fallback set to {Fallback}", candidate.PluginId, candidate.Version, fallback);
    }

    internal async Task<ImmutableArray<CandidateKey>> DisableFailedAsync(
        IEnumerable<CandidateKey> failed,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(failed);

        await catalog.InitializeAsync(cancellationToken).ConfigureAwait(false);
        await memoryVersions.InitializeAsync(cancellationToken).ConfigureAwait(false);
        PluginDiscoveredCandidate[] installed = await InstalledAsync(cancellationToken).ConfigureAwait(false);
        List<CandidateKey> disabled = [];
        // Distinct makes a candidate reported twice get decided once, so it cannot be added to the
        // batch twice.
        foreach (CandidateKey candidate in failed.Distinct())
        {
            // Protected and already-disabled candidates are skipped silently, so the returned
            // array lists only candidates newly disabled by this call.
            if (memoryVersions.Protects(candidate) || catalog.IsCoreCandidateDisabled(candidate))
            {
                continue;
            }

            // The candidates accepted so far are passed in. For example, if A and B are the only
            // providers of required role r and both failed, A is disabled because B still covers
            // r. When B is checked, A is already in the batch, so nothing covers r and B stays
            // enabled.
            string? stranded = LastRequiredRole(installed, candidate, disabled);
            if (stranded is not null)
            {
                // Disabling this candidate would leave a required role with nothing to load.
                Log.Warning(
                    "Core candidate {PluginId} {Version} failed but stays enabled: it is the last enabled candidate of required role {RoleId}",
                    candidate.PluginId,
                    candidate.Version,
                    stranded);
                continue;
            }

            disabled.Add(candidate);
        }

        // All accepted candidates are written to the catalog in one call, and no write happens
        // when none were accepted.
        if (disabled.Count > 0)
        {
            await catalog.DisableCoreCandidatesAsync(disabled, cancellationToken).ConfigureAwait(false);
        }

        return [.. disabled];
    }

    internal async Task EnableAsync(CandidateKey candidate, CancellationToken cancellationToken)
    {
        await catalog.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Enabling a candidate that is not marked disabled writes nothing.
        if (catalog.IsCoreCandidateDisabled(candidate))
        {
            await catalog.EnableCoreCandidateAsync(candidate, cancellationToken).ConfigureAwait(false);
        }
    }

    internal async Task<ImmutableArray<CoreRoleCandidate>> SkipDisabledAsync(
        ImmutableArray<CoreRoleCandidate> requested,
        ImmutableArray<CoreRoleHistory> history,
        CancellationToken cancellationToken)
    {
        // Memory-version startup resolution runs first, so the enabled checks below apply to the
        // bindings it returns.
        requested = await memoryVersions.ResolveStartupAsync(requested, cancellationToken).ConfigureAwait(false);
        Func<CandidateKey, bool> enabled = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // When every binding is enabled, the bindings are returned without a discovery scan.
        if (requested.All(binding => enabled(binding.Candidate)))
        {
            return requested;
        }

        Func<CandidateKey, bool> fallback = await ReadFallbackAsync(cancellationToken).ConfigureAwait(false);
        await memoryVersions.InitializeAsync(cancellationToken).ConfigureAwait(false);
        PluginDiscoveredCandidate[] installed = await InstalledAsync(cancellationToken).ConfigureAwait(false);

        ImmutableArray<CoreRoleCandidate>.Builder resolved = ImmutableArray.CreateBuilder<CoreRoleCandidate>();
        foreach (CoreRoleCandidate binding in requested)
        {
            if (enabled(binding.Candidate))
            {
                resolved.Add(binding);
                continue;
            }

            // SingleOrDefault throws if the history holds more than one entry for the same role.
            CoreRoleHistory? recorded = history.SingleOrDefault(item => item.RoleId == binding.RoleId);
            // Alternatives are tried in this order: the recorded healthy candidate, then the
            // recorded previous one, then the policy's bundled default, then every installed
            // candidate declaring the role, newest version first by PluginVersion precedence.
            // OfType drops the missing entries, and Distinct keeps the first position of a key
            // that appears twice, such as a healthy candidate that is also installed.
            IEnumerable<CandidateKey> fallbacks = new[] { recorded?.Healthy, recorded?.Previous, policies.Find(binding.RoleId)?.BundledDefault }
                .OfType<CandidateKey>()
                .Concat(installed
                    .Where(item => item.Manifest.Roles.Any(declared => declared.Id == binding.RoleId))
                    .OrderByDescending(item => PluginVersion.Parse(item.Key.Version), PluginVersion.Precedence)
                    .Select(item => item.Key))
                .Distinct();

            CandidateKey? replacement = null;
            foreach (CandidateKey candidate in fallbacks)
            {
                // A candidate is skipped if it is not installed, if it is disabled, or if fallback
                // is off for it, checked in that order; the first reason found is logged. The
                // first candidate that passes all three checks becomes the replacement.
                string? skipped = !installed.Any(item => item.Key == candidate)
                    ? "not installed"
                    : !enabled(candidate)
                        ? "disabled"
                        : !fallback(candidate)
                            ? "fallback is off"
                            : null;
                if (skipped is null)
                {
                    replacement = candidate;
                    break;
                }

                Log.Information(
                    "Core recovery for role {RoleId} skips {PluginId} {Version}: {Reason}",
                    binding.RoleId,
                    candidate.PluginId,
                    candidate.Version,
                    skipped);
            }

            if (replacement is not null)
            {
                Log.Warning(
                    "Core recovery for role {RoleId} replaces disabled {PluginId} {Version} with {ReplacementId} {ReplacementVersion}",
                    binding.RoleId,
                    binding.Candidate.PluginId,
                    binding.Candidate.Version,
                    replacement.PluginId,
                    replacement.Version);
                resolved.Add(new CoreRoleCandidate(binding.RoleId, replacement));
                continue;
            }

            // A required role with no usable alternative keeps its disabled binding, so the role
            // stays in the result. An optional role falls through without being added and is
            // dropped.
            if (policies.IsRequired(binding.RoleId))
            {
                Log.Error(
                    "Core recovery for required role {RoleId} found no fallback; it keeps disabled {PluginId} {Version}",
                    binding.RoleId,
                    binding.Candidate.PluginId,
                    binding.Candidate.Version);
                resolved.Add(binding);
                continue;
            }

            Log.Warning(
                "Core recovery for optional role {RoleId} found no fallback for disabled {PluginId} {Version}; the role is left out",
                binding.RoleId,
                binding.Candidate.PluginId,
                binding.Candidate.Version);
        }

        return resolved.ToImmutable();
    }

    /// <summary>
    /// Only candidates whose discovery reported no problems count as installed. A candidate with
    /// problems can therefore never be chosen as a replacement, and it never counts as covering a
    /// required role.
    /// </summary>
    private async Task<PluginDiscoveredCandidate[]> InstalledAsync(CancellationToken cancellationToken)
    {
        PluginDiscoverySnapshot discovered = await discovery.ScanAsync(cancellationToken).ConfigureAwait(false);
        return discovered.Families
            .SelectMany(family => family.Candidates)
            .Where(candidate => candidate.Problems.IsEmpty)
            .ToArray();
    }

    // Returns a required role that no other enabled candidate supplies once `leaving` is switched off too.
    // The answer changes as more candidates get disabled, so it is asked once per candidate
    // against everything already decided in this batch.
    private string? LastRequiredRole(
        PluginDiscoveredCandidate[] installed,
        CandidateKey candidate,
        IReadOnlyCollection<CandidateKey> leaving)
    {
        // A candidate that is not among the installed ones returns null, so it can be disabled
        // without a coverage check.
        PluginDiscoveredCandidate? found = installed.FirstOrDefault(item => item.Key == candidate);
        if (found is null)
        {
            return null;
        }

        foreach (PluginRoleDeclaration role in found.Manifest.Roles)
        {
            if (!policies.IsRequired(role.Id))
            {
                continue;
            }

            // Another candidate covers the role only if it is installed, is not being disabled in
            // this batch, is not already disabled in the catalog, and declares the role. The first
            // required role left uncovered is returned.
            bool covered = installed.Any(other =>
                other.Key != candidate
                && !leaving.Contains(other.Key)
                && !catalog.IsCoreCandidateDisabled(other.Key)
                && other.Manifest.Roles.Any(provided => provided.Id == role.Id));
            if (!covered)
            {
                return role.Id;
            }
        }

        return null;
    }
}
