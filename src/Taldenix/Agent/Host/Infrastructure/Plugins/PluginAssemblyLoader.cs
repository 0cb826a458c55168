/*
 * Prepare wraps a new PluginLoadContext in a Handle that owns that context for one plugin
 * generation. Construct loads the entry assembly, checks the entry type, collects the exported
 * assemblies and creates the plugin, and it succeeds at most once. LoadIntegration runs only after
 * Construct and inspects dependencies before it loads a further package assembly. RequestUnload
 * detaches the context, unloads it and clears two process-wide reflection caches that would
 * otherwise keep it reachable. It returns a weak reference through which the caller can see
 * whether the context was collected.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.Loader;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

/// <summary>
/// The single collectible-context and managed-resolution boundary of the runtime.
/// This implementation records no transaction and knows no registries.
/// </summary>
public sealed class PluginAssemblyLoader : IPluginAssemblyLoader {
    /// <summary>
    /// Finds the first handler type named by System.Text.Json's MetadataUpdateHandlerAttribute
    /// entries that has a public static ClearCache method. If there is none, this stays null and
    /// RequestUnload skips the clearing.
    /// </summary>
    private static readonly MethodInfo? ClearJsonCaches = typeof(System.Text.Json.JsonSerializer).Assembly
        .GetCustomAttributes<System.Reflection.Metadata.MetadataUpdateHandlerAttribute>()
        .Select(handler => handler.HandlerType.GetMethod("ClearCache", BindingFlags.Public | BindingFlags.Static))
        .FirstOrDefault(method => method is not null);
    /// <summary>
    /// Reads the non-public static field of DispatchProxyGenerator by reflection. It is null if the
    /// type or the field is absent, and RequestUnload then skips removing the proxy entry.
    /// </summary>
    private static readonly object? ProxyAssemblies = typeof(DispatchProxy).Assembly
        .GetType("System.Reflection.DispatchProxyGenerator")?
        .GetField("s_alcProxyAssemblyMap", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
    private readonly INativeImageInspector nativeImages;

    public PluginAssemblyLoader(INativeImageInspector nativeImages)
        => this.nativeImages = nativeImages;

    /// <summary>
    /// Default ImmutableArray arguments become empty ones, because a default array throws when
    /// enumerated. The same normalized parent and dependency lists go to both the context and the
    /// handle, so that later integration inspection sees the same bindings.
    /// </summary>
    public IPluginAssembly Prepare(
        string packageDirectory,
        PluginEntryDeclaration entry,
        ImmutableArray<string> exports = default,
        ImmutableArray<Assembly> parentAssemblies = default,
        ImmutableArray<PluginDependencyDeclaration> dependencies = default)
    {
        // Only entry is checked here; packageDirectory is passed on as given.
        ArgumentNullException.ThrowIfNull(entry);
        return new Handle(
            nativeImages,
            new PluginLoadContext(
                packageDirectory,
                entry.Assembly,
                [],
                parentAssemblies.IsDefault ? [] : parentAssemblies,
                dependencies.IsDefault ? [] : dependencies),
            packageDirectory,
            entry,
            exports.IsDefault ? [] : exports,
            parentAssemblies.IsDefault ? [] : parentAssemblies,
            dependencies.IsDefault ? [] : dependencies);
    }

    /// <summary>
    /// current stays non-null until RequestUnload. constructed moves from 0 to 1 exactly once.
    /// </summary>
    private sealed class Handle : IPluginAssembly {
        private INativeImageInspector nativeImages;
        private string packageDirectory;
        private PluginEntryDeclaration entry;
        private ImmutableArray<string> exportAssemblies;
        private ImmutableArray<PluginDependencyDeclaration> dependencyDeclarations;
        /// <summary>
        /// Every member reads this once into a local, so a concurrent RequestUnload cannot null it
        /// partway through a call.
        /// </summary>
        private PluginLoadContext? current;
        private ImmutableArray<Assembly> bindings;
        /// <summary>
        /// A weak reference, so the handle can report on the context without keeping it alive.
        /// </summary>
        private readonly WeakReference observation;
        private int constructed;
        /// <summary>
        /// A snapshot of SharedAssemblies taken at unload, so the property still answers after
        /// current is cleared.
        /// </summary>
        private ImmutableArray<string> released;

        public Handle(
            INativeImageInspector nativeImages,
            PluginLoadContext context,
            string packageDirectory,
            PluginEntryDeclaration entry,
            ImmutableArray<string> exports,
            ImmutableArray<Assembly> parentAssemblies,
            ImmutableArray<PluginDependencyDeclaration> dependencies) {
            this.nativeImages = nativeImages;
            this.packageDirectory = packageDirectory;
            this.entry = entry;
            exportAssemblies = exports;
            dependencyDeclarations = dependencies;
            current = context;
            bindings = parentAssemblies;
            observation = new WeakReference(context);
            Exports = [];
            released = [];
        }

        public ImmutableArray<Assembly> Exports { get; private set; }

        public ImmutableArray<string> SharedAssemblies
            => current?.SharedAssemblies ?? released;

        /// <summary>
        /// Throws once the handle is retired, and on any second call.
        /// </summary>
        public AgentPlugin Construct() {
            PluginLoadContext context = current
                ?? throw new InvalidOperationException("The assembly was retired.");
            // The exchange lets exactly one caller through, even under concurrency. The flag is
            // set before the type checks, so an entry that fails them still uses up the single
            // attempt.
            if (Interlocked.Exchange(ref constructed, 1) != 0) {
                throw new InvalidOperationException("A generation constructs its entrypoint only once.");
            }

            // With throwOnError true, a missing type throws instead of returning null, which is
            // what the null-forgiving operator relies on.
            Type? type = context.LoadEntryAssembly().GetType(
                entry.Type,
                throwOnError: true)!;
            if (!typeof(AgentPlugin).IsAssignableFrom(type) || type.IsAbstract
                || type.ContainsGenericParameters) {
                throw new InvalidOperationException("The entrypoint must be a concrete AgentPlugin.");
            }

            // The Select is lazy, so the export assemblies load only when Collect enumerates them.
            IEnumerable<Assembly> exports = exportAssemblies.Select(context.LoadPackageAssembly);
            // True only for assemblies whose load context exists and is collectible.
            Func<Assembly, bool> collectible = assembly =>
                AssemblyLoadContext.GetLoadContext(assembly)?.IsCollectible == true;
            Exports = PluginExportClosure.Collect(exports, collectible);
            // Needs a parameterless constructor; otherwise Activator throws.
            return (AgentPlugin)Activator.CreateInstance(type)!;
        }

        public Assembly LoadIntegration(
            string packageRelativePath,
            CancellationToken cancellationToken = default) {
            cancellationToken.ThrowIfCancellationRequested();
            PluginLoadContext? context = current;
            if (context is null) {
                throw new InvalidOperationException("The assembly was retired.");
            }

            // Pairs with the Interlocked write in Construct, so a construction on another thread
            // is seen here.
            if (Volatile.Read(in constructed) == 0) {
                throw new InvalidOperationException(
                    "Integration assemblies cannot load before journalled entry construction.");
            }

            // Any reported problem stops the load, and all problem messages are joined into one
            // FileLoadException.
            ImmutableArray<PluginDiscoveryProblem> problems =
                PluginDependencyInspector.Inspect(
                    nativeImages,
                    packageDirectory,
                    entry,
                    PluginContractCompatibility.RecommendedMinimumVersion,
                    [],
                    parentAssemblies: bindings,
                    dependencies: dependencyDeclarations,
                    integrationAssembly: packageRelativePath,
                    cancellationToken: cancellationToken);
            if (!problems.IsEmpty) {
                throw new FileLoadException(string.Join(" ", problems.Select(static problem => problem.Message)));
            }

            // Checked again because the inspection above may take a while.
            cancellationToken.ThrowIfCancellationRequested();
            return context.LoadPackageAssembly(packageRelativePath);
        }

        /// <summary>
        /// Repeat calls find current already null, do nothing and return the same weak reference.
        /// </summary>
        public WeakReference RequestUnload() {
            // Drops the handle's strong references to assemblies of the context before it unloads.
            Exports = [];
            bindings = [];
            PluginLoadContext? previous = Interlocked.Exchange(ref current, null);
            if (previous is not null) {
                released = previous.SharedAssemblies;
                previous.Unload();
                // System.Text.Json keeps what it built for every type it serialized by reflection
                // (the generation's own among them) in process-wide caches, which would keep the
                // context alive; they are cleared the way a hot reload clears them.
                ClearJsonCaches?.Invoke(null, [null]);
                // DispatchProxy keeps, per context, the proxy types it made for the context's own
                // DispatchProxy subclasses (the git panel's ScopedGit), and through them the context.
                ProxyAssemblies?.GetType().GetMethod("Remove", [typeof(AssemblyLoadContext)])?.Invoke(ProxyAssemblies, [previous]);
            }

            // After a garbage collection, IsAlive on this reference tells whether the context was
            // actually collected.
            return observation;
        }
    }
}

/// <summary>
/// Shared marks a binding from a parent or the host rather than a package-private file.
/// SharedAssembly is null when only a path is known. Prospective marks a parent known only from
/// metadata on disk.
/// </summary>
internal sealed record PluginAssemblyResolution(
    string Path,
    bool Shared,
    Assembly? SharedAssembly,
    bool Prospective = false);
