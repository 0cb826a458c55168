/*
 * Gives a plugin generation access to services that its parent plugins export, limited to the
 * imports its manifest declares and allowed only during its startup call. Import, TryImport and
 * IdentityOf all go through Find. Find checks that the generation is unfenced, still open and in
 * Startup, then resolves the parent by declared id or by bound role provider. It then asks that
 * parent's registration for the export. Close drops the parent map under the same lock, so any
 * later lookup throws.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// View over a generation's declared service imports.
/// </summary>
public sealed class ExportedServiceImports
{
    private readonly object gate = new();
    private readonly PluginGenerationLifetime generation;
    private readonly ImmutableDictionary<string, PluginDependencyDeclaration> dependencies;
    private readonly ImmutableDictionary<string, string> roleProviders;
    /// <summary>
    /// Close sets this to null, and Find reads it only under gate, so a closed view throws instead
    /// of handing out a parent's services.
    /// </summary>
    private ImmutableDictionary<string, CoreServiceRegistration>? parents;

    internal ExportedServiceImports(
        PluginGenerationLifetime generation,
        PluginManifest manifest,
        ImmutableDictionary<string, CoreServiceRegistration> parents)
    {
        this.generation = generation;
        roleProviders = PluginDependencyGraph.RoleProviders(
            parents.Values.Select(parent => parent.Manifest),
            []);
        // Keyed by the id as written in the manifest; ToImmutableDictionary throws if two
        // dependencies share a DeclaredId.
        dependencies = manifest.Dependencies.ToImmutableDictionary(
            dependency => dependency.DeclaredId,
            StringComparer.Ordinal);
        this.parents = parents;
    }

    /// <summary>
    /// Gets a declared service.
    /// </summary>
    public T Import<T>(
        string parentPluginId,
        string exportId)
        where T : class
    {
        var export = Find(parentPluginId, exportId) ??
                     throw new ExportedServiceUnavailableException(parentPluginId, exportId);
        // Compared by Type identity, not by name. The same contract loaded in two load contexts
        // gives two distinct Type objects, and the cast below would then fail.
        if (export.Contract != typeof(T))
            throw new InvalidOperationException(
                $"'{parentPluginId}' exports '{exportId}' as {export.Contract.FullName} from another load context " +
                $"than the requested {typeof(T).FullName}. Import the contract assembly from that parent.");

        return (T)export.Instance;
    }

    /// <summary>
    /// Gets a declared service when it is active.
    /// </summary>
    public bool TryImport<T>(
        string parentPluginId,
        string exportId,
        [NotNullWhen(true)] out T? service)
        where T : class
    {
        // A null result from Find fails the pattern and means the parent or export is not active.
        // Declaration and phase errors still throw from Find.
        if (Find(parentPluginId, exportId) is not (_, var contract, var instance))
        {
            service = null;
            return false;
        }

        if (contract != typeof(T))
            throw new InvalidOperationException(
                $"'{parentPluginId}' exports '{exportId}' as {contract.FullName} from another load context " +
                $"than the requested {typeof(T).FullName}. Import the contract assembly from that parent.");
        service = (T)instance;

        return true;
    }

    /// <summary>
    /// Gets versioned identity for tests and diagnostics.
    /// </summary>
    public ExportedServiceIdentity IdentityOf(
        string parentPluginId,
        string exportId) =>
        (Find(parentPluginId, exportId) ?? throw new ExportedServiceUnavailableException(parentPluginId, exportId)).Identity;

    internal void Close()
    {
        lock (gate)
        {
            parents = null;
        }
    }


    private ExportedService? Find(
        string parentPluginId,
        string exportId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(parentPluginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(exportId);

        lock (gate)
        {
            generation.ThrowIfFenced();
            if (parents is not { } providers ||
                generation.CurrentInvocationKind != PluginInvocationKind.Startup)
                throw new InvalidOperationException("Exported services are imported during OnLoad.");

            // Falls back to the plugin each dependency is bound to through the role providers, so
            // a caller may name either the declared id or the resolved provider id. The first such
            // declaration found wins.
            var dependency = dependencies.GetValueOrDefault(parentPluginId) ??
                             dependencies.Values.FirstOrDefault(
                                 declaration => declaration.BoundId(roleProviders) == parentPluginId);
            if (dependency is null ||
                !dependency.Services.Contains(
                    exportId,
                    StringComparer.Ordinal))
                throw new InvalidOperationException(
                    $"The manifest declares no import of service '{exportId}' from '{parentPluginId}'.");
            // An unbound dependency, or a bound provider absent from the parent map, yields null,
            // which Import and IdentityOf turn into ExportedServiceUnavailableException.
            if (dependency.BoundId(roleProviders) is not { } authorityId ||
                !providers.TryGetValue(
                    authorityId,
                    out var authority))
                return null;

            return authority.FindExport(exportId);
        }
    }
}
