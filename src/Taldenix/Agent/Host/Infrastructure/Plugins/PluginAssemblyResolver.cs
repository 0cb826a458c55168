/*
 * Decides where a plugin package's managed and native dependencies come from, and refuses any
 * binding that would cross a boundary. The constructor fixes the real package root and checks the
 * entry assembly. It also builds case-insensitive tables of host-shared assemblies, parent API
 * assemblies and declared imports, and rejects name clashes among them and with the entry
 * assembly. ResolveManaged searches in a fixed order: parent bindings, then imports that lack a
 * parent binding (an error), then live host assemblies, then host-supplied paths, then the
 * package's own files through AssemblyDependencyResolver. It checks name, version, public key
 * token and culture before returning a PluginAssemblyResolution. Every path resolved inside a
 * package must lie strictly under that package's real root.
 */
using System.Reflection;
using System.Runtime.Loader;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

internal sealed class PluginAssemblyResolver {
    private readonly AssemblyDependencyResolver dependencies;
    private readonly string packageRoot;
    /// <summary>
    /// Keys are ordinal case-insensitive, because assembly simple names compare that way.
    /// </summary>
    private readonly Dictionary<string, Assembly> hostAssemblies
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PluginAssemblyResolution> parentAssemblies
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps an imported assembly name to the DeclaredId of the dependency that declares it.
    /// </summary>
    private readonly Dictionary<string, string> imports
        = new(StringComparer.OrdinalIgnoreCase);

    internal PluginAssemblyResolver(
        string packageDirectory,
        string entryAssembly,
        IEnumerable<Assembly> additionalHostAssemblies,
        IEnumerable<Assembly>? parentAssemblies = null,
        IEnumerable<PluginAssemblyMetadataSource>? prospectiveParents = null,
        IEnumerable<PluginDependencyDeclaration>? dependencies = null) {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDirectory);
        ArgumentNullException.ThrowIfNull(additionalHostAssemblies);
        // After the null and whitespace check, a relative path is also rejected, since containment
        // is checked against this root.
        if (!Path.IsPathFullyQualified(packageDirectory)) {
            throw new ArgumentException("The package folder path must be absolute.", nameof(packageDirectory));
        }

        // The real path without a trailing separator, so that the containment and equality checks
        // compare like with like.
        packageRoot = Path.TrimEndingDirectorySeparator(ToolPaths.Real(packageDirectory));
        // The normalized relative path uses '/', which is converted to the platform separator
        // before combining.
        EntryAssemblyPath = Path.Combine(packageRoot,
            PluginPackagePath.Normalize(entryAssembly).Replace('/', Path.DirectorySeparatorChar));
        RequireWithinPackage(EntryAssemblyPath);
        if (!File.Exists(EntryAssemblyPath)) {
            throw new FileNotFoundException("The entry assembly does not exist.", EntryAssemblyPath);
        }

        // Managed and native probing inside the package is driven by the entry assembly's
        // dependency data.
        this.dependencies = new AssemblyDependencyResolver(EntryAssemblyPath);
        foreach (Assembly assembly in new[] {
            typeof(CandidateKey).Assembly,
            typeof(ISessionManager).Assembly,
            typeof(PluginManifest).Assembly,
            typeof(PluginAssemblyResolver).Assembly,
        }.Concat(additionalHostAssemblies)) {
            // Host-shared assemblies must be the default context's own instances, so that plugin
            // and host share one identity.
            if (!ReferenceEquals(AssemblyLoadContext.GetLoadContext(assembly), AssemblyLoadContext.Default)) {
                throw new ArgumentException("Shared host assemblies must belong to the default load context.",
                    nameof(additionalHostAssemblies));
            }

            string name = assembly.GetName().Name
                ?? throw new ArgumentException("A shared host assembly has no name.",
                    nameof(additionalHostAssemblies));
            // The same instance listed twice is tolerated; a different instance under the same
            // name is a conflict.
            if (!hostAssemblies.TryAdd(name, assembly) && !ReferenceEquals(hostAssemblies[name], assembly)) {
                throw new ArgumentException($"Conflicting shared host assemblies: {name}.",
                    nameof(additionalHostAssemblies));
            }
        }

        // Registers one parent API assembly. The name must not be host-shared and must not match
        // the entry assembly's name.
        void AddParent(PluginAssemblyResolution source, AssemblyName identity) {
            string name = identity.Name
                ?? throw new FileLoadException("A parent API assembly has no name.");
            if (IsHostAssembly(name)) {
                throw new FileLoadException($"Parent API assembly {name} conflicts with a host-shared assembly.");
            }
            if (StringComparer.OrdinalIgnoreCase.Equals(name, AssemblyName.GetAssemblyName(EntryAssemblyPath).Name)) {
                throw new FileLoadException($"Parent API assembly {name} conflicts with the child's entry assembly.");
            }

            Assembly? assembly = source.SharedAssembly;
            // A live parent must come from a collectible context. Metadata-only sources, with
            // SharedAssembly null, skip this check.
            if (assembly is not null && AssemblyLoadContext.GetLoadContext(assembly)?.IsCollectible != true) {
                throw new FileLoadException(
                    $"Parent API assembly {name} must belong to a collectible plugin generation.");
            }

            // A duplicate name is accepted only when both real paths match and the two are not
            // distinct live instances. If the stored entry is metadata-only and the new one is
            // live, the live one replaces it.
            if (!this.parentAssemblies.TryAdd(name, source)) {
                PluginAssemblyResolution existing = this.parentAssemblies[name];
                bool same = string.Equals(ToolPaths.Real(existing.Path), ToolPaths.Real(source.Path), StringComparison.Ordinal)
                    && !(existing.SharedAssembly is not null
                        && source.SharedAssembly is not null
                        && !ReferenceEquals(existing.SharedAssembly, source.SharedAssembly));
                if (!same) {
                    throw new FileLoadException(
                        $"Distinct parent generations supply conflicting API assembly {name}.");
                }

                if (existing.SharedAssembly is null && source.SharedAssembly is not null) {
                    this.parentAssemblies[name] = source;
                }
            }
        }

        // Live parents are registered before prospective ones. A later prospective duplicate at
        // the same path is then accepted but does not replace the live entry.
        foreach (Assembly assembly in parentAssemblies ?? Array.Empty<Assembly>()) {
            AddParent(new PluginAssemblyResolution(assembly.Location, Shared: true, assembly),
                assembly.GetName());
        }
        // Each prospective parent's assembly must lie within its own absolute package directory;
        // its identity is read from the file.
        foreach (PluginAssemblyMetadataSource source in prospectiveParents
            ?? Array.Empty<PluginAssemblyMetadataSource>()) {
            if (!Path.IsPathFullyQualified(source.PackageDirectory)) {
                throw new ArgumentException(
                    "A prospective parent package path must be absolute.",
                    nameof(prospectiveParents));
            }

            string sourcePackage = Path.TrimEndingDirectorySeparator(ToolPaths.Real(source.PackageDirectory));
            string path = ToolPaths.Real(Path.Combine(
                sourcePackage,
                PluginPackagePath.Normalize(source.AssemblyPath).Replace('/', Path.DirectorySeparatorChar)));
            RequireWithinPackage(path, sourcePackage);
            AddParent(
                new PluginAssemblyResolution(path, Shared: true, SharedAssembly: null, Prospective: true),
                AssemblyName.GetAssemblyName(path));
        }
        foreach (PluginDependencyDeclaration dependency
            in dependencies ?? Array.Empty<PluginDependencyDeclaration>()) {
            dependency.Validate(string.Empty);
            // An import may not name a host-shared assembly or the entry assembly.
            foreach (string import in dependency.Imports) {
                if (IsHostAssembly(import)
                    || StringComparer.OrdinalIgnoreCase.Equals(import,
                        AssemblyName.GetAssemblyName(EntryAssemblyPath).Name)) {
                    throw new FileLoadException(
                        $"Imported API assembly {import} from {dependency.DeclaredId} conflicts with a host or entry assembly.");
                }

                // When several dependencies import the same name, the first keeps it and later
                // ones are ignored.
                imports.TryAdd(import, dependency.DeclaredId);
            }
        }
    }

    internal string EntryAssemblyPath { get; }

    internal bool IsHostAssembly(string name)
        => hostAssemblies.ContainsKey(name) || HostSuppliedAssemblies.Supplies(name);

    /// <summary>
    /// Resolves a package-relative assembly inside the package. It rejects any name that the host,
    /// a parent or an import supplies, so that the package cannot load a private copy of a shared
    /// API.
    /// </summary>
    internal string PackageAssemblyPath(string relativePath) {
        string path = Path.Combine(packageRoot,
            PluginPackagePath.Normalize(relativePath).Replace('/', Path.DirectorySeparatorChar));
        RequireWithinPackage(path);
        string name = AssemblyName.GetAssemblyName(path).Name!;
        if (IsHostAssembly(name) || parentAssemblies.ContainsKey(name) || imports.ContainsKey(name)) {
            throw new FileLoadException(
                $"Package assembly {relativePath} conflicts with an assembly supplied by the host or a parent.");
        }

        return path;
    }

    /// <summary>
    /// The first matching source wins. Example: a name found both among the parents and among the
    /// host assemblies resolves to the parent.
    /// </summary>
    internal PluginAssemblyResolution ResolveManaged(AssemblyName required) {
        InferenceAssemblyCompatibility.RequireSupported(required.Name, required.Version);
        string name = required.Name ?? throw new FileLoadException("A dependency has no assembly name.");
        // A prospective parent has no live assembly, so its identity comes from the file at its
        // path.
        if (parentAssemblies.TryGetValue(name, out PluginAssemblyResolution? parent)) {
            RequireCompatible(required,
                parent.SharedAssembly?.GetName() ?? AssemblyName.GetAssemblyName(parent.Path),
                parent.Path);
            return parent;
        }
        // A declared import with no parent binding fails outright and never falls through to a
        // copy inside the package.
        if (imports.TryGetValue(name, out string? importer)) {
            throw new FileNotFoundException(
                $"Imported API assembly {name} from parent {importer} has no compatible parent binding. " +
                "A child-private copy cannot substitute for it. Keep optional integration outside the " +
                "entry assembly's static reference closure.");
        }

        if (hostAssemblies.TryGetValue(name, out Assembly? host)) {
            RequireCompatible(required, host.GetName(), host.Location);
            return new PluginAssemblyResolution(host.Location, Shared: true, SharedAssembly: host);
        }
        if (HostSuppliedAssemblies.TryGetPath(name, out string? supplied)) {
            RequireCompatible(required, AssemblyName.GetAssemblyName(supplied), supplied);
            return new PluginAssemblyResolution(supplied, Shared: true, SharedAssembly: null);
        }

        // A path resolved from the package is checked for containment before its identity is
        // compared.
        string path = dependencies.ResolveAssemblyToPath(required)
            ?? throw new FileNotFoundException($"Plugin dependency {required.FullName} was not found in the package.");
        RequireWithinPackage(path);
        RequireCompatible(required, AssemblyName.GetAssemblyName(path), path);
        return new PluginAssemblyResolution(path, Shared: false, SharedAssembly: null);
    }

    /// <summary>
    /// Rooted names get null, so this resolver supplies no path for them. Relative names resolve
    /// through the entry assembly's dependency data and must stay inside the package.
    /// </summary>
    internal string? ResolveNative(string name) {
        if (Path.IsPathRooted(name)) {
            return null;
        }

        string? path = dependencies.ResolveUnmanagedDllToPath(name);
        if (path is not null) {
            RequireWithinPackage(path);
        }

        return path;
    }

    internal void RequireWithinPackage(string path) => RequireWithinPackage(path, packageRoot);

    /// <summary>
    /// Both paths are made real first. A path equal to the root itself is rejected as well as any
    /// path outside it.
    /// </summary>
    private static void RequireWithinPackage(string path, string root) {
        string real = ToolPaths.Real(path);
        string packageRoot = ToolPaths.Real(root);
        if (!PathContainment.IsWithin(real, packageRoot) || string.Equals(real, packageRoot, StringComparison.Ordinal)) {
            throw new FileLoadException($"Plugin dependency resolved outside its package: {real}");
        }
    }

    private static void RequireCompatible(AssemblyName required, AssemblyName provided, string path) {
        InferenceAssemblyCompatibility.RequireSupported(provided.Name, provided.Version);
        byte[] requiredToken = required.GetPublicKeyToken() ?? [];
        if (!StringComparer.OrdinalIgnoreCase.Equals(required.Name, provided.Name)
            || (required.Version is not null && provided.Version is not null
                && provided.Version < required.Version)
            || requiredToken.Length > 0
                && !requiredToken.AsSpan().SequenceEqual(provided.GetPublicKeyToken() ?? [])
            || !StringComparer.OrdinalIgnoreCase.Equals(required.CultureName ?? string.Empty,
                provided.CultureName ?? string.Empty)) {
            throw new FileLoadException(
                $"Plugin requires {required.FullName}; resolved {provided.FullName} at {path}.");
        }
    }
}
