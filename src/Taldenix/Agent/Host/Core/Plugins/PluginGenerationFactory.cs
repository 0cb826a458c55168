/*
 * Checks a plugin package candidate against the parent generations it depends on, then builds a
 * hosted generation from it. BindAsync runs the package preflight with the parents' exported
 * assemblies. It then checks that the manifest still matches the candidate, the service contracts,
 * which parent supplies each imported assembly, and the service imports, and wraps the result in a
 * PluginPreparedCandidate. InspectProspectiveAsync runs the same checks when some parents exist
 * only as package metadata. PrepareAsync turns a runtime-bound candidate into a
 * PluginHostedGeneration, either as an extension entrypoint or by loading the entry assembly and
 * composing a plugin context. If PrepareAsync fails, it disposes the partly built generation and
 * requests an unload of the assembly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Extensions;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins
{
    /// <summary>
    /// Holds the host services needed to validate candidates and build generations; the static
    /// members take their collaborators as arguments so they can run without an instance.
    /// </summary>
    public sealed class PluginGenerationFactory
    {
        private IPluginPackageRuntime _packages;
        private IPluginAssemblyLoader _assemblies;
        private IUICleanup _uiCleanup;
        private GenerationUnloadMonitor _unloads;
        private PluginServiceBindingsFactory _bindings;
        private PluginPublicationState _publication;
        private CoreSettings _settings;
        private IUiTargetResolver _targets;
        private PluginDockHost _rightPanels;
        private PluginDockHost _bottomPanels;
        private PluginDockHost _leftPanels;
        private PluginShellItems _shellItems;
        private ILogger _logger;
        private ExtensionLaunchers _extensionLaunchers;
        private ISettingsProvider _settingsProvider;
        private TimeProvider _time;
        private CoreServiceContracts _contracts;

        /// <summary>
        /// The three dock hosts are resolved by key, one for each panel position. Sessions is only
        /// exposed through the Sessions property and is not stored in a field.
        /// </summary>
        public PluginGenerationFactory(IPluginPackageRuntime packages, IPluginAssemblyLoader assemblies, IUICleanup uiCleanup, GenerationUnloadMonitor unloads, PluginServiceBindingsFactory bindings, PluginPublicationState publication, CoreSettings settings, IUiTargetResolver targets, [FromKeyedServices("right-panel")] PluginDockHost rightPanels, [FromKeyedServices("bottom-panel")] PluginDockHost bottomPanels, [FromKeyedServices("left-panel")] PluginDockHost leftPanels, PluginShellItems shellItems, ICoreSessions sessions, ILogger logger, ExtensionLaunchers extensionLaunchers, ISettingsProvider settingsProvider, TimeProvider time, CoreServiceContracts contracts)
        {
            _packages = packages;
            _assemblies = assemblies;
            _uiCleanup = uiCleanup;
            _unloads = unloads;
            _bindings = bindings;
            _publication = publication;
            _settings = settings;
            _targets = targets;
            _rightPanels = rightPanels;
            _bottomPanels = bottomPanels;
            _leftPanels = leftPanels;
            _shellItems = shellItems;
            _logger = logger;
            _extensionLaunchers = extensionLaunchers;
            _settingsProvider = settingsProvider;
            _time = time;
            _contracts = contracts;
            Sessions = sessions;
        }

        internal Task<bool> ReadAutomaticFallbackAsync(CancellationToken cancellationToken = default)
        {
            return _settings.ReadAutomaticPluginFallbackAsync(cancellationToken);
        }

        internal ICoreSessions Sessions { get; }

        /// <summary>
        /// Parents left as default are treated as none by BindAsync, so a plugin with no
        /// dependencies can be inspected without passing an array.
        /// </summary>
        internal Task<PluginPreparedCandidate> InspectCandidateAsync(CandidateKey candidate, ImmutableArray<PluginHostedGeneration> parents = default, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(candidate);
            return BindAsync(candidate, parents, cancellationToken);
        }

        /// <summary>
        /// Re-runs binding against live parents and then compares the fresh manifest with the
        /// earlier one, which is wrapped as a discovered candidate with no problems. Any change to
        /// dependency, export, role or SDK declarations between the two inspections throws
        /// "candidate-changed". The returned candidate is runtime-bound because BindAsync relies on
        /// the constructor default.
        /// </summary>
        internal async Task<PluginPreparedCandidate> BindPreparedAsync(PluginPreparedCandidate prepared, ImmutableArray<PluginHostedGeneration> parents, CancellationToken cancellationToken)
        {
            PluginPreparedCandidate bound = await BindAsync(prepared.Candidate, parents, cancellationToken).ConfigureAwait(false);
            RequireSameDeclarations(new PluginDiscoveredCandidate(prepared.Candidate, prepared.Inspection.Manifest, ImmutableArray<PluginDiscoveryProblem>.Empty), bound.Inspection.Manifest);
            return bound;
        }

        private async Task<PluginPreparedCandidate> BindAsync(CandidateKey candidate, ImmutableArray<PluginHostedGeneration> parents, CancellationToken cancellationToken)
        {
            // LINQ over a default ImmutableArray throws, so it is replaced with an empty array
            // before any query runs.
            if (parents.IsDefault)
                parents = ImmutableArray<PluginHostedGeneration>.Empty;
            // Distinct removes an assembly that more than one parent exports, so the preflight
            // sees each shared assembly only once.
            var shared = parents.SelectMany(parent => parent.Exports).Distinct().ToArray().ToImmutableArray();
            // Metadata sources are passed as default because every parent here is a live
            // generation with loaded exports.
            var inspection = await _packages.InspectPreflightAsync(candidate.SourceLocation, shared, default, cancellationToken).ConfigureAwait(false);
            PluginManifest manifest = ValidateInspection(candidate, inspection);
            _contracts.Validate(manifest, candidate.SourceLocation);
            // Maps each parent plugin id to the simple names of the assemblies it exports.
            // ToDictionary throws if two parents share a plugin id. Role providers come from the
            // parent manifests only, with no core role candidates.
            ValidateImportSources(candidate, manifest, parents.ToDictionary(parent => parent.Candidate.PluginId, parent => parent.Exports.Select(assembly => assembly.GetName().Name!), StringComparer.Ordinal), PluginDependencyGraph.RoleProviders(parents.Select(parent => parent.Manifest), Array.Empty<CoreRoleCandidate>()));
            ValidateServiceImports(candidate, manifest, parents.ToDictionary(parent => parent.Candidate.PluginId, parent => parent.Manifest, StringComparer.Ordinal));
            return new PluginPreparedCandidate(candidate, inspection, parents, shared);
        }

        /// <summary>
        /// Same checks as BindAsync, but a parent may not be loaded yet. liveExports returns the
        /// loaded exports for a plugin id. prospective lists assembly files for parents that are
        /// not yet loaded, and the caller supplies the role providers. Declarations are also
        /// compared against the discovered candidate.
        /// </summary>
        internal static async Task<(PluginPreflightInspection Inspection, PluginManifest Manifest)> InspectProspectiveAsync(CandidateKey candidate, IPluginPackageRuntime packages, PluginDiscoveredCandidate declared, CoreServiceContracts contracts, IEnumerable<CandidateKey> parents, Func<string, ImmutableArray<Assembly>> liveExports, IReadOnlyDictionary<string, ImmutableArray<PluginAssemblyMetadataSource>> prospective, IReadOnlyDictionary<string, string> roleProviders, CancellationToken cancellationToken)
        {
            var resolved = parents.ToArray();
            // Unlike BindAsync, these exports are not deduplicated.
            var shared = resolved.SelectMany(parent => liveExports(parent.PluginId)).ToArray().ToImmutableArray();
            var metadata = resolved.SelectMany(parent => prospective.GetValueOrDefault(parent.PluginId, ImmutableArray<PluginAssemblyMetadataSource>.Empty)).ToArray().ToImmutableArray();
            var inspection = await packages.InspectPreflightAsync(candidate.SourceLocation, shared, metadata, cancellationToken).ConfigureAwait(false);
            PluginManifest manifest = ValidateInspection(candidate, inspection);
            contracts.Validate(manifest, candidate.SourceLocation);
            RequireSameDeclarations(declared, manifest);
            // A parent's supplied names combine its live export names with names read from each
            // prospective assembly file at PackageDirectory/AssemblyPath.
            // AssemblyName.GetAssemblyName throws if that file is missing or is not a managed
            // assembly.
            ValidateImportSources(candidate, manifest, resolved.ToDictionary(parent => parent.PluginId, parent => liveExports(parent.PluginId).Select(assembly => assembly.GetName().Name!).Concat(prospective.GetValueOrDefault(parent.PluginId, ImmutableArray<PluginAssemblyMetadataSource>.Empty).Select(source => AssemblyName.GetAssemblyName(Path.Combine(source.PackageDirectory, source.AssemblyPath)).Name!)), StringComparer.Ordinal), roleProviders);
            return (inspection, manifest);
        }

        /// <summary>
        /// Dependencies are compared pairwise in order through HasSameDeclaration, and exports,
        /// service exports and roles through SequenceEqual, so a reordering also counts as a
        /// change. For example, dependencies [A, B] inspected as [B, A] fail even though the two
        /// sets are equal. A differing count fails before Zip runs, because Zip would stop at the
        /// shorter list.
        /// </summary>
        internal static void RequireSameDeclarations(PluginDiscoveredCandidate declaration, PluginManifest inspected)
        {
            if (inspected.Dependencies.Length != declaration.Manifest.Dependencies.Length || !inspected.Dependencies.Zip(declaration.Manifest.Dependencies).All(pair => pair.First.HasSameDeclaration(pair.Second)) || !inspected.Exports.SequenceEqual(declaration.Manifest.Exports) || !inspected.ServiceExports.SequenceEqual(declaration.Manifest.ServiceExports) || !inspected.Roles.SequenceEqual(declaration.Manifest.Roles) || inspected.PluginRole != declaration.Manifest.PluginRole || inspected.MinimumHostSdkVersion != declaration.Manifest.MinimumHostSdkVersion)
                throw new PluginPreflightException(ImmutableArray.Create(new PluginDiscoveryProblem(declaration.Key.SourceLocation, "candidate-changed", "Dependency, export, service export, role or minimum host SDK declarations changed during preparation. Rescan and retry.")));
        }

        /// <summary>
        /// Reported problems take priority. A manifest that is missing but has no reported problems
        /// raises InvalidDataException instead of a preflight exception. The id and the version
        /// must both match the selected candidate.
        /// </summary>
        internal static PluginManifest ValidateInspection(CandidateKey candidate, PluginPreflightInspection inspection)
        {
            if (!inspection.Problems.IsEmpty)
                throw new PluginPreflightException(inspection.Problems);
            PluginManifest manifest = inspection.Manifest ?? throw new InvalidDataException("The package has no manifest.");
            if (manifest.Id != candidate.PluginId || manifest.Version != candidate.Version)
                throw new PluginPreflightException(ImmutableArray.Create(new PluginDiscoveryProblem(candidate.SourceLocation, "candidate-changed", "The package manifest no longer matches the selected candidate.")));
            return manifest;
        }

        /// <summary>
        /// Rule: when any parent supplies an imported assembly name, the parent that the dependency
        /// binds to must be one that supplies it. Imports that no parent supplies pass this check.
        /// Assembly names are compared ignoring case and plugin ids ordinally. For example, a
        /// dependency bound to A that imports Foo.Api, where only B exports Foo.Api, throws
        /// "import-parent-mismatch".
        /// </summary>
        internal static void ValidateImportSources(CandidateKey candidate, PluginManifest manifest, IReadOnlyDictionary<string, IEnumerable<string>> sources, IReadOnlyDictionary<string, string> roleProviders)
        {
            var parentAssemblies = sources.ToDictionary(pair => pair.Key, pair => pair.Value.ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.Ordinal);
            var allAssemblies = new HashSet<string>(parentAssemblies.Values.SelectMany(value => value), StringComparer.OrdinalIgnoreCase);
            foreach (var dependency in manifest.Dependencies)
            {
                string? bound = dependency.BoundId(roleProviders);
                // A dependency that binds to no provider has nothing to check against.
                if (bound is null) continue;
                foreach (string import in dependency.Imports)
                    if (allAssemblies.Contains(import) && (!parentAssemblies.TryGetValue(bound, out HashSet<string>? owned) || !owned.Contains(import)))
                        throw new PluginPreflightException(ImmutableArray.Create(new PluginDiscoveryProblem(candidate.SourceLocation, "import-parent-mismatch", $"Imported API assembly {import} belongs to declared parent {bound}, but only a different bound parent supplies it.")));
            }
        }

        /// <summary>
        /// Every service id a dependency imports must appear among the ServiceExports of the parent
        /// manifest it binds to. Role bindings are resolved only among the given parents.
        /// </summary>
        internal static void ValidateServiceImports(CandidateKey candidate, PluginManifest manifest, IReadOnlyDictionary<string, PluginManifest> parents)
        {
            var roles = PluginDependencyGraph.RoleProviders(parents.Values, Array.Empty<CoreRoleCandidate>());
            foreach (var dependency in manifest.Dependencies)
            {
                string? bound = dependency.BoundId(roles);
                // Dependencies that are unbound, or bound to an id absent from the given parents,
                // are skipped rather than rejected.
                if (bound is null || !parents.TryGetValue(bound, out PluginManifest? parent)) continue;
                foreach (string service in dependency.Services)
                    if (!parent.ServiceExports.Any(export => export.Id == service))
                        throw new PluginPreflightException(ImmutableArray.Create(new PluginDiscoveryProblem(candidate.SourceLocation, "service-import-undeclared", $"Imported service {service} is not exported by parent {parent.Id} {parent.Version}.")));
            }
        }

        /// <summary>
        /// Candidates created with runtimeBound false are rejected, because executable services
        /// need actual parent generations. Any exception after the generation is created goes to
        /// the catch block for cleanup.
        /// </summary>
        internal async Task<PluginHostedGeneration> PrepareAsync(PluginPreparedCandidate prepared, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(prepared);
            if (!prepared.RuntimeBound) throw new InvalidOperationException("Bind a prospective inspection to actual parent generations before preparing executable services.");
            cancellationToken.ThrowIfCancellationRequested();
            var candidate = prepared.Candidate;
            var inspection = prepared.Inspection;
            var manifest = inspection.Manifest;
            var directory = candidate.SourceLocation;
            // Declared before the try so the catch block can dispose whatever was created before
            // the failure.
            PluginGenerationLifetime? generation = null;
            IPluginAssembly? assembly = null;
            try
            {
                // A fresh GenerationId separates successive generations of the same plugin id and
                // version.
                generation = new PluginGenerationLifetime(manifest.Id, manifest.Version, candidate.SourceLocation, Guid.NewGuid(), _logger)
                {
                    CoreRoleIds = manifest.Roles.Select(role => role.Id).ToArray().ToImmutableArray()
                };
                // Extensions load no entry assembly. Service bindings are still prepared, and
                // settings are prepared only when the manifest defines turn-context settings.
                if (manifest.Kind == FeatureKind.Extension)
                {
                    var extensionServices = await _bindings.PrepareAsync(manifest, generation, cancellationToken).ConfigureAwait(false);
                    PluginSettingsDefinition? settingsDefinition = ExtensionTurnContextSettings.Definition(manifest);
                    IHostSettings? extensionSettings = settingsDefinition is null ? null : (await _settingsProvider.PrepareDefinitionsAsync(settingsDefinition, cancellationToken).ConfigureAwait(false)).Values;
                    // Checked after the awaits so a late cancellation still disposes the
                    // generation through the catch block instead of returning it.
                    cancellationToken.ThrowIfCancellationRequested();
                    return new PluginHostedGeneration(candidate, manifest, prepared.Parents, inspection.StartupLayout, generation, new ExtensionEntrypoint(generation, extensionServices, manifest, directory, _publication, _extensionLaunchers, _settings, extensionSettings, _time, _logger), _uiCleanup, _unloads, _settings);
                }
                // The entry assembly is loaded with the parents' shared assemblies so that
                // imported API types resolve to the parents' copies.
                assembly = _assemblies.Prepare(directory, manifest.Entry, manifest.Exports, prepared.SharedAssemblies, manifest.Dependencies);
                PluginServiceBindings services = await _bindings.PrepareAsync(manifest, generation, cancellationToken).ConfigureAwait(false);
                // Each parent's core service registration is offered under its plugin id. This
                // step is skipped when the bindings have no core services.
                services.CoreServices?.BindImports(prepared.Parents.Select(parent => (parent.Candidate.PluginId, parent.CoreServices)));
                // Parents are ordered ordinally by plugin id, so the dependency bindings have a
                // stable order whatever order the parents arrived in. Factory gives the runtime
                // bindings a reference back to this factory.
                var context = PluginContextComposition.Compose(
                    new PluginDescriptor(manifest.Id, manifest.Name, manifest.Version, manifest.Description),
                    generation,
                    services,
                    new PluginRuntimeBindings(manifest.Id, generation.GenerationId, directory, _targets, _rightPanels, _bottomPanels, _leftPanels, _shellItems, assembly, prepared.Parents
                        .OrderBy(parent => parent.Candidate.PluginId, StringComparer.Ordinal)
                        .Select(parent => new PluginDependencyBinding(parent.Candidate.PluginId, parent.Candidate.Version, parent.Lifetime.GenerationId)).ToArray().ToImmutableArray()) { Factory = this });
                cancellationToken.ThrowIfCancellationRequested();
                return new PluginHostedGeneration(candidate, manifest, prepared.Parents, inspection.StartupLayout, generation, new PluginHostedEntry(new PluginEntrypoint(generation, services, context, _publication), assembly), _uiCleanup, _unloads, _settings);
            }
            catch
            {
                // The generation is disposed before the assembly unload is requested, and the bare
                // throw rethrows the original exception.
                if (generation is not null) await generation.DisposeAsync().ConfigureAwait(false);
                assembly?.RequestUnload();
                throw;
            }
        }
    }

    /// <summary>
    /// Carries a candidate's inspection together with the parents and shared assemblies it was
    /// checked against. RuntimeBound defaults to true; false marks an inspection that is not yet
    /// tied to live parent generations.
    /// </summary>
    internal sealed class PluginPreparedCandidate
    {
        public PluginPreparedCandidate(CandidateKey candidate, PluginPreflightInspection inspection, ImmutableArray<PluginHostedGeneration> parents, ImmutableArray<Assembly> sharedAssemblies, bool runtimeBound = true)
        {
            Candidate = candidate;
            RuntimeBound = runtimeBound;
            Inspection = inspection;
            Parents = parents;
            SharedAssemblies = sharedAssemblies;
        }
        internal CandidateKey Candidate { get; }
        internal bool RuntimeBound { get; }
        internal PluginPreflightInspection Inspection { get; }
        internal ImmutableArray<PluginHostedGeneration> Parents { get; }
        internal ImmutableArray<Assembly> SharedAssemblies { get; }
    }

    /// <summary>
    /// Pairs a plugin entrypoint with its loaded assembly so a hosted generation can reach exports,
    /// core services and load context through one object.
    /// </summary>
    internal sealed class PluginHostedEntry : IHostedEntry
    {
        private PluginEntrypoint _entrypoint;
        private IPluginAssembly _assembly;

        public PluginHostedEntry(PluginEntrypoint entrypoint, IPluginAssembly assembly)
        {
            _entrypoint = entrypoint;
            _assembly = assembly;
        }

        public ImmutableArray<Assembly> Exports => _assembly.Exports;
        public CoreServiceRegistration CoreServices => _entrypoint.CoreServices;
        public AssemblyLoadContext LoadContext => _entrypoint.LoadContext;
        /// <summary>
        /// The assembly's Construct method is passed to the entrypoint as the way to create the
        /// plugin instance.
        /// </summary>
        public Task<PublishedPluginGeneration> InitializeAsync(CandidateKey candidate, CancellationToken cancellationToken)
            => _entrypoint.InitializeAsync(candidate, _assembly.Construct, cancellationToken);
        public Task RetireAsync(TimeSpan timeout, bool applicationShutdown) => _entrypoint.RetireAsync(timeout, applicationShutdown);
        /// <summary>
        /// The entrypoint is released before the assembly unload is requested. The weak reference
        /// returned by the unload request is passed back to the caller.
        /// </summary>
        public WeakReference Release()
        {
            _entrypoint.Release();
            return _assembly.RequestUnload();
        }
        public ImmutableArray<string> SharedAssemblies => _assembly.SharedAssemblies;
    }
}
