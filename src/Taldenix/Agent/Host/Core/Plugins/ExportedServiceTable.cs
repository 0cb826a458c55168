/*
 * Holds the service instances that one plugin generation binds to the exports its manifest
 * declares. Add checks each binding against the declared contract name and rejects repeats. Seal
 * then confirms that every declared export is bound and that any collectible contract assembly is
 * one the generation loads and exports itself. Find and Clear then read and empty the table.
 */
using System.Collections.Immutable;
using System.Runtime.Loader;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The live exports of a generation.
/// </summary>
internal sealed class ExportedServiceTable
{
    private readonly Dictionary<string, ExportedService> exports = new(StringComparer.Ordinal);
    private PluginManifest manifest;
    private PluginGenerationLifetime generation;
    private readonly System.Collections.Immutable.ImmutableDictionary<string, PluginServiceExportDeclaration> declarations;

    /// <summary>
    /// Creates a table for one generation.
    /// </summary>
    public ExportedServiceTable(PluginManifest manifest, PluginGenerationLifetime generation)
    {
        this.manifest = manifest;
        this.generation = generation;
        declarations = this.manifest.ServiceExports.ToImmutableDictionary(
            export => export.Id,
            StringComparer.Ordinal);
    }

    internal void Add<T>(
        string exportId,
        T service)
        where T : class
    {
        if (!declarations.TryGetValue(
                exportId,
                out var declaration))
            throw new ArgumentException(
                $"The manifest does not declare service export '{exportId}'.",
                nameof(exportId));
        // Only the full type name is compared here; Seal checks the contract's load context later.
        if (!string.Equals(
                typeof(T).FullName,
                declaration.Contract,
                StringComparison.Ordinal))
            throw new ArgumentException(
                $"Service export '{exportId}' declares contract {declaration.Contract}, not {typeof(T).FullName}.",
                nameof(exportId));
        if (exports.ContainsKey(exportId))
            throw new DuplicateRegistrationException("A service export binds once per generation.");

        var identity = new ExportedServiceIdentity(
            generation.PluginId,
            generation.Version,
            generation.GenerationId,
            exportId);
        // The recorded contract is the static T, not the instance's runtime type, so importers
        // must request exactly that type.
        exports.Add(
            exportId,
            new ExportedService(
                identity,
                typeof(T),
                service));
    }

    internal void Seal(AssemblyLoadContext entryContext)
    {
        // Ordinal order makes the first reported missing or unexported export the same on every
        // run.
        foreach (var exportId in declarations.Keys.Order(StringComparer.Ordinal))
        {
            if (!exports.TryGetValue(
                    exportId,
                    out var export))
                throw new InvalidOperationException(
                    $"Declared service export '{exportId}' has no instance.");

            var contract = export.Contract.Assembly;
            // The contract counts as exported when its assembly lives in the entry context and its
            // simple name matches a manifest export path stripped of its extension, ignoring case;
            // for example, Contracts.dll matches an assembly named contracts.
            var isExported = ReferenceEquals(
                                 AssemblyLoadContext.GetLoadContext(contract),
                                 entryContext) &&
                             manifest.Exports.Any(
                                 path => string.Equals(
                                     Path.GetFileNameWithoutExtension(path),
                                     contract.GetName()
                                         .Name,
                                     StringComparison.OrdinalIgnoreCase));
            // Non-collectible contract assemblies, such as those in the default context, pass
            // without the export check.
            if (contract.IsCollectible && !isExported)
                throw new InvalidOperationException(
                    $"Service export '{exportId}' has contract {export.Contract.FullName} from an assembly the generation does not export.");
        }
    }

    /// <summary>
    /// Returns the default value instead of throwing when the id was never bound or the table was
    /// cleared.
    /// </summary>
    internal ExportedService Find(string exportId) => exports.GetValueOrDefault(exportId);

    internal void Clear() => exports.Clear();
}
