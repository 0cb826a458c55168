/*
 * Checks a plugin package before loading by walking its private managed assemblies breadth-first.
 * The walk starts from the entry or integration assembly and each export, and resolution or format
 * failures become PluginDiscoveryProblem values instead of exceptions. The resolver maps each
 * reference either to a shared host assembly, where the walk stops, or to a private file, which is
 * queued. P/Invoke module names gathered on the way are resolved after the walk and checked
 * against the process architecture. If the entry assembly was visited, its entry type's base chain
 * is followed through metadata to confirm it reaches AgentPlugin.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

/// <summary>Proves exported authorities against the actual private dependency closure.</summary>
public static class PluginDependencyInspector
{
    /// <summary>
    /// Caps both the base-type walk and the nesting walk of a type reference, so cyclic or
    /// malformed metadata ends in an InvalidDataException instead of looping.
    /// </summary>
    private const int MaximumBaseDepth = 64;

    /// <summary>Checks managed dependency resolution and reachable native imports.</summary>
    public static ImmutableArray<PluginDiscoveryProblem> Inspect(
        INativeImageInspector nativeImages,
        string packageDirectory,
        PluginEntryDeclaration entry,
        Version contractVersion,
        IEnumerable<Assembly> additionalHostAssemblies,
        Action<string>? reportVersionWarning = null,
        IEnumerable<Assembly>? parentAssemblies = null,
        IEnumerable<string>? exports = null,
        IEnumerable<PluginAssemblyMetadataSource>? prospectiveParents = null,
        IEnumerable<PluginDependencyDeclaration>? dependencies = null,
        string? integrationAssembly = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(nativeImages);
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(contractVersion);
        ArgumentNullException.ThrowIfNull(additionalHostAssemblies);
        cancellationToken.ThrowIfCancellationRequested();
        var problems = new List<PluginDiscoveryProblem>();
        PluginAssemblyResolver resolver;
        try
        {
            // A resolver that cannot be built leaves nothing to walk, so that failure is the only
            // problem returned.
            resolver = new PluginAssemblyResolver(packageDirectory, entry.Assembly, additionalHostAssemblies, parentAssemblies, prospectiveParents, dependencies);
        }
        catch (Exception error) when (DependencyFailure(error))
        {
            return [Problem(packageDirectory, entry.Assembly, error)];
        }
        var queue = new Queue<string>();
        try
        {
            // The walk starts at the integration assembly when one is named, otherwise at the
            // entry assembly. The entry base chain is later checked only if the entry assembly is
            // reached from here or from an export.
            queue.Enqueue(integrationAssembly is null ? resolver.EntryAssemblyPath : resolver.PackageAssemblyPath(integrationAssembly));
        }
        catch (Exception error) when (DependencyFailure(error))
        {
            return [Problem(packageDirectory, integrationAssembly!, error)];
        }
        foreach (var export in exports ?? [])
        {
            // A bad export is reported, but the walk of the remaining roots continues.
            try { queue.Enqueue(resolver.PackageAssemblyPath(export)); }
            catch (Exception error) when (DependencyFailure(error)) { problems.Add(Problem(packageDirectory, export, error)); }
        }
        // seen stops a path from being read twice; identities maps each simple assembly name
        // (case-insensitive) to the first path that declared it; nativeImports keeps, per imported
        // module name in ordinal order, the first assembly path that imported it.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var identities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nativeImports = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var includeEntryBase = false;
        while (queue.TryDequeue(out var path))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!seen.Add(path)) continue;
            ImmutableArray<AssemblyName> references;
            try
            {
                var identity = AssemblyName.GetAssemblyName(path);
                // Because seen already rejected repeated paths, a failed TryAdd means a second
                // file declares the same simple name, e.g. lib/A.dll and tools/A.dll both named A.
                // That file is reported and its references are not followed.
                if (!identities.TryAdd(identity.Name!, path) && identities[identity.Name!] != path)
                {
                    throw new InvalidDataException($"Multiple private files resolve the same assembly identity: {identity.Name!}.");
                }
                using var stream = File.OpenRead(path);
                using var image = new PEReader(stream);
                // GetAssemblyName already rejects most non-managed files; these checks also catch
                // images without metadata and netmodules, and both surface as dependency-invalid
                // problems through the filter below.
                if (!image.HasMetadata) throw new BadImageFormatException("A managed dependency requires assembly metadata.");
                var metadata = image.GetMetadataReader();
                if (!metadata.IsAssembly) throw new BadImageFormatException("A dependency is a module, not an assembly.");
                references = PluginAssemblyInspector.ReadReferences(metadata, cancellationToken);
                CollectNativeImports(metadata, path, nativeImports, cancellationToken);
                // Records whether the entry assembly was actually read, which gates the base-chain
                // check after the loop.
                includeEntryBase |= path == resolver.EntryAssemblyPath;
            }
            catch (Exception error) when (DependencyFailure(error))
            {
                problems.Add(Problem(packageDirectory, Path.GetRelativePath(packageDirectory, path), error));
                continue;
            }
            // Sorting by name keeps warning, queue and problem order stable across runs regardless
            // of metadata order.
            foreach (var reference in references.OrderBy(static reference => reference.Name, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (PluginContractCompatibility.IsSdkAssembly(reference.Name))
                    {
                        // The last argument tells the compatibility rules whether the SDK
                        // reference comes from the entry assembly itself.
                        foreach (var warning in PluginContractCompatibility.ReferenceWarnings(contractVersion, reference.Version, path == resolver.EntryAssemblyPath))
                        {
                            reportVersionWarning?.Invoke(warning);
                        }
                    }
                    var resolution = resolver.ResolveManaged(reference);
                    // Shared resolutions are satisfied by the host, so only private files are
                    // queued and inspected further.
                    if (!resolution.Shared) queue.Enqueue(resolution.Path);
                }
                catch (Exception error) when (DependencyFailure(error))
                {
                    // A failed reference is reported as "file -> reference", and the file's
                    // remaining references are still checked.
                    problems.Add(Problem(packageDirectory, Path.GetRelativePath(packageDirectory, path) + " -> " + reference.FullName, error));
                }
            }
        }
        if (includeEntryBase)
        {
            var baseProblem = EntryBaseProblem(packageDirectory, resolver, entry.Type, cancellationToken);
            if (baseProblem is not null) problems.Add(baseProblem);
        }
        // Native checks run after the walk so that each module name is resolved once, with its
        // first importer as the reported origin.
        problems.AddRange(NativeProblems(nativeImages, packageDirectory, resolver, nativeImports, cancellationToken));
        cancellationToken.ThrowIfCancellationRequested();
        return [.. problems];
    }

    /// <summary>
    /// Adds the module name of every P/Invoke method definition. TryAdd keeps the first importing
    /// path, so a module imported by several assemblies is attributed to whichever was read first.
    /// </summary>
    private static void CollectNativeImports(MetadataReader reader, string path, SortedDictionary<string, string> imports, CancellationToken cancellationToken)
    {
        foreach (var handle in reader.MethodDefinitions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var import = reader.GetMethodDefinition(handle).GetImport();
            // Methods without an import have a nil module and are not P/Invoke declarations.
            if (import.Module.IsNil) continue;
            imports.TryAdd(reader.GetString(reader.GetModuleReference(import.Module).Name), path);
        }
    }

    /// <summary>
    /// Follows the entry type's base chain across assemblies through metadata alone, returning null
    /// once a shared host type assignable to AgentPlugin is reached. Each step either stays in the
    /// current reader (type definitions and module-scoped references) or moves to the file the
    /// resolver picks for an assembly reference. Readers are cached per path in open and are
    /// disposed in finally, on success or failure.
    /// </summary>
    private static PluginDiscoveryProblem? EntryBaseProblem(string packageDirectory, PluginAssemblyResolver resolver, string entryType, CancellationToken cancellationToken)
    {
        var open = new Dictionary<string, (FileStream Stream, PEReader Image)>(StringComparer.Ordinal);
        try
        {
            var reader = Open(open, resolver.EntryAssemblyPath);
            var type = FindType(reader, entryType)
                ?? throw new InvalidDataException($"Entry type was not found in the declared assembly: {entryType}.");
            for (var depth = 0; depth < MaximumBaseDepth; depth++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var definition = reader.GetTypeDefinition(type);
                var baseType = definition.BaseType;
                // A generic base such as Base<int> is a type specification; only its generic type
                // is needed to continue the chain.
                if (baseType.Kind == HandleKind.TypeSpecification) baseType = GenericDefinition(reader, (TypeSpecificationHandle)baseType);
                // A nil base means the chain ended at a type with no base without meeting a shared
                // AgentPlugin.
                if (baseType.IsNil) return NotPlugin(packageDirectory, entryType, PluginAssemblyInspector.Name(reader, type));
                if (baseType.Kind == HandleKind.TypeDefinition) { type = (TypeDefinitionHandle)baseType; continue; }
                if (baseType.Kind != HandleKind.TypeReference) throw new InvalidDataException("A base type has unsupported metadata.");
                var (assemblyName, name) = Describe(reader, (TypeReferenceHandle)baseType);
                // A null assembly means the reference is scoped to this module, so the type is
                // looked up in the current reader.
                if (assemblyName is null)
                {
                    type = FindType(reader, name) ?? throw new InvalidDataException($"Base type {name} was not found in its own assembly.");
                    continue;
                }
                var resolution = resolver.ResolveManaged(assemblyName);
                // Only a shared, non-prospective resolution has a loaded assembly to query by
                // reflection, and its answer ends the walk either way. Private or prospective
                // resolutions are followed by opening the resolved file.
                if (resolution.Shared && !resolution.Prospective)
                {
                    var shared = resolution.SharedAssembly?.GetType(name, false);
                    return shared is not null && typeof(AgentPlugin).IsAssignableFrom(shared)
                        ? null
                        : NotPlugin(packageDirectory, entryType, name);
                }
                reader = Open(open, resolution.Path);
                type = FindType(reader, name) ?? throw new InvalidDataException($"Base type {name} was not found in {assemblyName.Name}.");
            }
            // Reached only after 64 steps without an end, for example with a cyclic chain in
            // malformed metadata.
            throw new InvalidDataException($"The base chain exceeds {MaximumBaseDepth} types.");
        }
        catch (Exception error) when (DependencyFailure(error))
        {
            // Any failure along the chain, including a too-deep chain, becomes a single
            // entry-assembly-invalid problem rather than dependency-invalid.
            return new PluginDiscoveryProblem(
                packageDirectory,
                "entry-assembly-invalid",
                $"The base chain of entry type {entryType} could not be resolved: {error.GetType().Name}: {error.Message}");
        }
        finally
        {
            foreach (var (stream, image) in open.Values) { image.Dispose(); stream.Dispose(); }
        }
    }

    /// <summary>
    /// Returns the reader for path, opening the file at most once per walk and keeping the stream
    /// and PEReader in open so the caller's finally can dispose them.
    /// </summary>
    private static MetadataReader Open(Dictionary<string, (FileStream Stream, PEReader Image)> open, string path)
    {
        if (!open.TryGetValue(path, out var loaded))
        {
            var stream = File.OpenRead(path);
            loaded = (stream, new PEReader(stream));
            open.Add(path, loaded);
        }
        if (!loaded.Image.HasMetadata) throw new BadImageFormatException("A base type assembly has no metadata.");
        return loaded.Image.GetMetadataReader();
    }

    /// <summary>
    /// Linear scan comparing each definition's name as produced by PluginAssemblyInspector.Name
    /// against the wanted name; returns null when none matches.
    /// </summary>
    private static TypeDefinitionHandle? FindType(MetadataReader reader, string name)
    {
        foreach (var handle in reader.TypeDefinitions)
        {
            if (PluginAssemblyInspector.Name(reader, handle) == name) return handle;
        }
        return null;
    }

    /// <summary>
    /// A generic instantiation signature is laid out as GENERICINST, then a CLASS or VALUETYPE
    /// marker, then the generic type handle, then the arguments. The compressed integer skipped
    /// here is that marker, and the type arguments are never read.
    /// </summary>
    private static EntityHandle GenericDefinition(MetadataReader reader, TypeSpecificationHandle handle)
    {
        var blob = reader.GetBlobReader(reader.GetTypeSpecification(handle).Signature);
        if (blob.ReadSignatureTypeCode() != SignatureTypeCode.GenericTypeInstance)
            throw new InvalidDataException("A base type specification is not a generic instantiation.");
        blob.ReadCompressedInteger();
        return blob.ReadTypeHandle();
    }

    /// <summary>
    /// Builds the reflection-style full name of a type reference and its assembly by walking
    /// resolution scopes outward through enclosing type references. Names are collected innermost
    /// first and reversed, and the namespace comes from the outermost reference: Inner nested in
    /// Outer in namespace N gives [Inner, Outer], then "N.Outer+Inner". A module scope yields a
    /// null assembly, meaning the current one.
    /// </summary>
    private static (AssemblyName? Assembly, string Name) Describe(MetadataReader reader, TypeReferenceHandle handle)
    {
        var names = new List<string>();
        for (var depth = 0; depth < MaximumBaseDepth; depth++)
        {
            var reference = reader.GetTypeReference(handle);
            names.Add(reader.GetString(reference.Name));
            if (reference.ResolutionScope.Kind == HandleKind.TypeReference)
            {
                handle = (TypeReferenceHandle)reference.ResolutionScope;
                continue;
            }
            names.Reverse();
            var ns = reader.GetString(reference.Namespace);
            var name = (ns.Length == 0 ? string.Empty : ns + ".") + string.Join('+', names);
            return reference.ResolutionScope.Kind switch
            {
                HandleKind.AssemblyReference => (PluginAssemblyInspector.ReadReference(reader, (AssemblyReferenceHandle)reference.ResolutionScope), name),
                HandleKind.ModuleDefinition or HandleKind.ModuleReference => (null, name),
                _ => throw new InvalidDataException($"Type reference {name} has an unsupported resolution scope.")
            };
        }
        throw new InvalidDataException("Type reference nesting exceeds the supported depth.");
    }

    /// <summary>
    /// Resolves each imported module name in ordinal order and asks nativeImages whether the
    /// resolved file fits the current process architecture. A FileLoadException from resolution
    /// becomes a native-incompatible problem, and a null resolution is skipped without a problem.
    /// checkedNatives makes a file reached through several import names be inspected and reported
    /// only once, under the first name.
    /// </summary>
    private static List<PluginDiscoveryProblem> NativeProblems(
        INativeImageInspector nativeImages,
        string packageDirectory,
        PluginAssemblyResolver resolver,
        SortedDictionary<string, string> imports,
        CancellationToken cancellationToken)
    {
        var problems = new List<PluginDiscoveryProblem>();
        var checkedNatives = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (import, owner) in imports)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var origin = Path.GetRelativePath(packageDirectory, owner) + " imports " + import;
            string? native;
            try { native = resolver.ResolveNative(import); }
            catch (FileLoadException error) { problems.Add(new PluginDiscoveryProblem(packageDirectory, "native-incompatible", origin + ": " + error.Message)); continue; }
            if (native is null || !checkedNatives.Add(native)) continue;
            var incompatibility = nativeImages.Incompatibility(native, RuntimeInformation.ProcessArchitecture, cancellationToken);
            if (incompatibility is not null)
            {
                problems.Add(new PluginDiscoveryProblem(packageDirectory, "native-incompatible", $"{origin} -> {Path.GetRelativePath(packageDirectory, native)} {incompatibility}"));
            }
        }
        return problems;
    }
    private static PluginDiscoveryProblem NotPlugin(string source, string entryType, string end)
        => new(
            source,
            "entry-assembly-invalid",
            $"Entry type {entryType} does not derive from Taldenix.Agent.Plugin.AgentPlugin; its base chain ends at {end}.");

    /// <summary>
    /// Exception filter for failures treated as a bad package; any other exception type, including
    /// OperationCanceledException, propagates to the caller.
    /// </summary>
    private static bool DependencyFailure(Exception error)
        => error is FileNotFoundException or FileLoadException or BadImageFormatException or InvalidDataException or InvalidOperationException;

    /// <summary>
    /// Formats a dependency-invalid problem as "dependency: ExceptionType: message".
    /// </summary>
    private static PluginDiscoveryProblem Problem(string source, string dependency, Exception error)
        => new(source, "dependency-invalid", $"{dependency}: {error.GetType().Name}: {error.Message}");
}
