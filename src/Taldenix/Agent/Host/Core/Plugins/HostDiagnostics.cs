/*
 * Builds the host's read-only diagnostic reports: inference token usage, message bus topics, the
 * about report, plugin and core-role status, application logs, run records and crash reports. Each
 * public read resolves what it needs from the host service provider. Reports that name plugins or
 * list their commands also read the current published plugin snapshot. Before any work, each
 * public read either runs under a PluginOwnedOperation built from the generation lifetime or calls
 * ThrowIfFenced on it. Private helpers turn catalog family and core-role snapshots into
 * PluginDiagnostic entries, and Running checks each active generation against the published one.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Headless;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The host's read-only diagnostic reports.</summary>
internal sealed class HostDiagnostics : IHostDiagnostics
{
    private readonly IServiceProvider hostServices;
    private readonly PluginPublicationState publication;
    /// <summary>
    /// The generation lifetime used to fence reads, either through a PluginOwnedOperation's token
    /// or through a direct ThrowIfFenced check.
    /// </summary>
    private readonly PluginGenerationLifetime generation;

    public HostDiagnostics(
        IServiceProvider hostServices,
        PluginPublicationState publication,
        PluginGenerationLifetime generation)
    {
        this.hostServices = hostServices;
        this.publication = publication;
        this.generation = generation;
    }

    public async Task<IReadOnlyList<InferenceUsageRow>> ReadInferenceUsageAsync(
        CancellationToken cancellationToken = default)
    {
        // The snapshot read uses the operation's token, not the caller's, so the read is tied to
        // the generation lifetime; the using disposes the operation when the method returns.
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        var published = await publication.GetSnapshotAsync(operation.Token).ConfigureAwait(false);
        var generations = published.Generations;
        // Rows are ordered by TotalTokens, highest first, then by FeatureId and ModelId in ordinal
        // order. For example, (a, m1, 500), (b, m0, 500) and (a, m0, 900) come out as (a, m0,
        // 900), (a, m1, 500), (b, m0, 500). A feature with no published generation keeps its raw
        // FeatureId as the display name.
        return [.. hostServices.GetRequiredService<InferenceUsage>().Snapshot()
            .OrderByDescending(pair => pair.Value.TotalTokens)
            .ThenBy(pair => pair.Key.FeatureId, StringComparer.Ordinal)
            .ThenBy(pair => pair.Key.ModelId, StringComparer.Ordinal)
            .Select(pair => new InferenceUsageRow(
                generations.TryGetValue(pair.Key.FeatureId, out var publishedGeneration)
                    ? publishedGeneration.Settings.Definition.PluginDisplayName
                    : pair.Key.FeatureId,
                pair.Key.ConnectionId,
                pair.Key.ModelId,
                pair.Value.Calls,
                pair.Value.UnknownCalls,
                pair.Value.InputTokens,
                pair.Value.OutputTokens,
                pair.Value.TotalTokens))];
    }

    public async Task<IReadOnlyList<MessageTopicView>> ReadMessageTopicsAsync(
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        var published = await publication.GetSnapshotAsync(operation.Token).ConfigureAwait(false);
        // The topic description comes from the first publisher only, so this expects every catalog
        // topic to have at least one publisher. The raw JSON schema text is preferred over the
        // string Schema. The conflict note is repeated on every publisher of a conflicting topic.
        // The lifetime is formatted with the invariant culture, so the text does not change with
        // the machine locale.
        return [.. BusCatalog.From(published).Select(topic =>
            new MessageTopicView(
                topic.Relative,
                topic.Publishers[0].Declaration.Description ?? string.Empty,
                [.. topic.Publishers.Select(publisher =>
                    new MessageTopicPublisher(
                        publisher.PluginId,
                        publisher.Declaration.JsonSchema?.GetRawText() ?? publisher.Declaration.Schema,
                        publisher.Declaration.Lifetime.ToString("c", System.Globalization.CultureInfo.InvariantCulture),
                        topic.Conflict
                            ? "Publishers declare different schemas."
                            : null))]))];
    }

    public async Task<AboutView> ReadAboutAsync(CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // A null catalog together with an unavailable message still yields a full about report;
        // only the module part is marked as unavailable.
        PluginCatalogSnapshot? catalog = null;
        string? unavailable = null;
        try
        {
            // The report shows what is on disk and on the load list (candidate
            // keys), not what runs: a candidate can be newer than its
            // generation.
            catalog = await hostServices.GetRequiredService<IPluginManager>()
                .ReadCatalogAsync(operation.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes the unavailable message, while
            // cancellation propagates to the caller.
            unavailable = exception.Message;
        }
        // The app version comes from the entry assembly, or from this class's assembly when there
        // is none. The SDK version comes from the assembly that holds PluginContext.
        var report = AboutReport.From(
            Assembly.GetEntryAssembly() ?? typeof(HostDiagnostics).Assembly,
            typeof(PluginContext).Assembly,
            RuntimeInformation.FrameworkDescription,
            hostServices.GetService<IOperatingSystemDescription>()?.Describe(),
            catalog,
            unavailable);
        return new AboutView(
            report.AppVersion,
            report.Build,
            report.SourceCommit,
            report.SdkVersion,
            report.Runtime,
            report.OperatingSystem,
            [.. report.Modules.Select(module => new AboutModuleView(
                module.Id, module.Name, module.Kind.ToString(), module.Version))],
            report.ModulesUnavailable);
    }

    public async Task<PluginDiagnosticSnapshot> ReadPluginsAsync(
        IReadOnlyList<string>? pluginIds,
        CancellationToken cancellationToken = default)
    {
        // Catalog first: the reported Revision must not outlive a generation
        // switch.
        generation.ThrowIfFenced();
        // Unlike the other plugin reads, this one passes the caller's token directly and relies on
        // the fence check above rather than on a PluginOwnedOperation.
        var catalog = await hostServices.GetRequiredService<IPluginManager>()
            .ReadCatalogAsync(cancellationToken)
            .ConfigureAwait(false);
        var published = await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var blocked = new HashSet<CandidateKey>();
        // A default ImmutableArray throws when enumerated, so a default blocked list is read as
        // empty; CoreRoles gets the same guard below.
        foreach (var key in catalog.BlockedCandidates.IsDefault ? [] : catalog.BlockedCandidates)
        {
            blocked.Add(key);
        }
        IEnumerable<PluginDiagnostic> entries =
            catalog.Families.Select(family => Family(family, published))
            .Concat(catalog.CoreRoles.IsDefault
                ? []
                : catalog.CoreRoles.Select(role => Role(role, published, blocked)));
        // A null pluginIds returns every entry. An empty list returns none. Ids match ordinally,
        // and ids that match nothing are ignored.
        if (pluginIds is not null)
        {
            var kept = pluginIds.ToHashSet(StringComparer.Ordinal);
            entries = entries.Where(entry => kept.Contains(entry.Id));
        }
        // The ordinal comparer places null before any string, so a family entry, whose CoreRole is
        // null, sorts ahead of a role entry with the same Id.
        IReadOnlyList<PluginDiagnostic> all = [.. entries
            .OrderBy(entry => entry.Id, StringComparer.Ordinal)
            .ThenBy(entry => entry.CoreRole, StringComparer.Ordinal)];
        return new PluginDiagnosticSnapshot(catalog.Revision, all);
    }

    public async Task<LogDiagnosticPage> ReadLogsAsync(
        ConversationOwner caller,
        LogDiagnosticQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(query);
        generation.ThrowIfFenced();
        // Throws NotSupportedException when the host has no run records, before the log level is
        // read.
        var records = Records();
        // The current minimum level of the diagnostic switch is converted into the reader's
        // threshold, and the current run id lets the reader place records relative to this run.
        var threshold = ApplicationLogReader.LevelOf(hostServices
            .GetRequiredService<ApplicationDiagnosticLevel>()
            .Switch.MinimumLevel);
        return await new ApplicationLogReader(records.LogDirectory)
            .ReadAsync(
                caller,
                query,
                records.Read().Current.RunId,
                threshold,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public Task<ApplicationRunsDiagnostic> ReadApplicationRunsAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        generation.ThrowIfFenced();
        // The work runs synchronously, so the token is checked only once, before the read.
        return Task.FromResult(Records().Read());
    }

    public Task<CrashReportList> ReadCrashReportsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        generation.ThrowIfFenced();
        return Task.FromResult(Records().ReadCrashReports());
    }

    public Task<CrashReportPage> ReadCrashReportAsync(
        string path,
        int maxBytes,
        string? cursor,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        cancellationToken.ThrowIfCancellationRequested();
        generation.ThrowIfFenced();
        // maxBytes and cursor are passed through unchecked; only path is null-checked here.
        return Task.FromResult(Records().ReadCrashReport(path, maxBytes, cursor));
    }

    public Task<ApplicationInfo> ReadApplicationAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        generation.ThrowIfFenced();
        return Task.FromResult(Application(hostServices));
    }

    /// <summary>
    /// The running application's identity.
    /// </summary>
    internal static ApplicationInfo Application(IServiceProvider hostServices)
    {
        // An OS description that is missing, empty or whitespace is reported as "unknown".
        var assembly = ApplicationVersion.RunningApplication;
        var os = hostServices.GetService<IOperatingSystemDescription>()?.Describe();
        return new ApplicationInfo(
            ApplicationVersion.Describe(assembly),
            ApplicationVersion.Build(assembly),
            string.IsNullOrWhiteSpace(os)
                ? "unknown"
                : os)
        {
            // A wiring fact, not runtime state: stated once, here.
            Headless = hostServices.GetService<HeadlessPresentation>() is not null,
        };
    }

    /// <summary>
    /// Resolved on each call and optional. Log, run and crash reads fail with NotSupportedException
    /// when the service is not registered.
    /// </summary>
    private IApplicationRunRecords Records() =>
        hostServices.GetService<IApplicationRunRecords>()
            ?? throw new NotSupportedException("This host keeps no application run records.");

    private static PluginDiagnostic Family(
        PluginFamilySnapshot family,
        PluginPublication published)
    {
        // An enabled family reports "running" with no reason. Otherwise the DisabledReason name is
        // kebab-cased, so a reason named LoadFailed becomes "load-failed", or "not-loaded" when
        // there is none. The reason text is DisabledDetail, falling back to the selected
        // candidate's last attempt diagnostic. Families carry a null CoreRole.
        var enabled = family.EffectiveState == PluginEffectiveState.Enabled;
        return new PluginDiagnostic(
            family.PluginId,
            CoreRole: null!,
            InstalledCandidates: [.. family.Candidates
                .Where(candidate => candidate.Installed)
                .Select(candidate => Candidate(candidate.Candidate))],
            SelectedCandidate: family.SelectedCandidate is { } selected ? Candidate(selected) : null,
            Running: family.ActiveGeneration is { } active ? Running(active, published) : null,
            Lifecycle: enabled
                ? "running"
                : family.DisabledReason?.ToString() is { } reason
                    ? JsonNamingPolicy.KebabCaseLower.ConvertName(reason)
                    : "not-loaded",
            Reason: enabled
                ? null
                : family.DisabledDetail
                    ?? family.Candidates.FirstOrDefault(candidate => candidate.Candidate == family.SelectedCandidate)
                        ?.LastAttempt?.Diagnostic);
    }

    private static PluginDiagnostic Role(
        CoreRoleSnapshot role,
        PluginPublication published,
        HashSet<CandidateKey> blocked)
    {
        // selectedRuns is true when nothing is selected or when the running candidate is the
        // selected one. selectedBlock is the selected candidate's last load, looked up only when
        // that candidate is in the blocked set.
        var selected = role.Selected;
        var selectedRuns = selected is null || role.Running?.Candidate == selected;
        var selectedBlock = selected is not null && blocked.Contains(selected)
            ? role.Candidates.FirstOrDefault(candidate => candidate.Candidate == selected)?.LastLoad
            : null;
        // "self-disabled" is derived, never persisted: a disabled-record
        // verdict could go stale against a retip whose fingerprint still
        // matches.
        var state = role.Running is null
            ? "not-loaded"
            : selectedRuns
                ? "running"
                : CoreRoleSelection.SelfDisabledReason(role) is not null
                    ? "self-disabled"
                    : selectedBlock is not null
                        ? "blocked"
                        : "not-loaded";
        // The entry Id is the running candidate's plugin id, else the selected one's, else the
        // bundled default's, else the role id itself.
        return new PluginDiagnostic(
            (role.Running?.Candidate ?? selected ?? role.BundledDefault)?.PluginId ?? role.RoleId,
            CoreRole: role.RoleId,
            InstalledCandidates: [.. role.Candidates.Select(candidate => Candidate(candidate.Candidate))],
            SelectedCandidate: selected is null ? null : Candidate(selected),
            Running: role.Running is { } active ? Running(active, published) : null,
            Lifecycle: state,
            Reason: role.RunningReason)
        {
            // A role switch swaps discovered code into the host, not into a
            // plugin: the recorded diagnostic is the answer once the switch
            // has reverted, and only while it still concerns this candidate.
            DiagnosticCode = selectedRuns || role.LastSwitch?.Diagnostic is not { } switched
                             || switched.Candidate != selected
                ? null
                : switched.Code,
            BlockedAt = selectedBlock?.Timestamp,
        };
    }

    /// <summary>
    /// The running generation as the report describes it: the pinned build
    /// identity and the commands the generation actually carries, in ordinal
    /// order.
    /// </summary>
    private static RunningPlugin Running(
        PluginActiveGeneration active,
        PluginPublication published)
    {
        // Commands are listed only when the published generation for that plugin has the same
        // GenerationId. With active generation 7 and published generation 6, the list is empty.
        var key = Candidate(active.Candidate);
        return new RunningPlugin(
            key,
            active.GenerationId,
            active.BuildIdentity,
            published.Generations.TryGetValue(active.Candidate.PluginId, out var generation)
                && generation.GenerationId == active.GenerationId
                    ? [.. generation.Commands.Keys.Order(StringComparer.Ordinal)]
                    : []);
    }

    /// <summary>
    /// Keeps only version and source location; the plugin id is carried by the enclosing entry.
    /// </summary>
    private static PluginCandidateDiagnostic Candidate(CandidateKey candidate) =>
        new(candidate.Version, candidate.SourceLocation);
}
