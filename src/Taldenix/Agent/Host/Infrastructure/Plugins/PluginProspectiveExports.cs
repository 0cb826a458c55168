/*
 * Collects the assemblies a plugin package would export, without running them. A
 * PluginAssemblyResolver over the package, its live and prospective parents and its dependencies
 * backs a MetadataLoadContext. The manifest's export assemblies are loaded there, and
 * PluginExportClosure walks their closure, skipping host assemblies. Each result becomes a
 * directory and file-name pair.
 */
using System.Collections.Immutable;
using System.Reflection;
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

internal static class PluginProspectiveExports
{
    internal static ImmutableArray<PluginAssemblyMetadataSource> Collect(
        string packageDirectory,
        PluginManifest manifest,
        ImmutableArray<Assembly> liveParents,
        ImmutableArray<PluginAssemblyMetadataSource> prospectiveParents,
        CancellationToken cancellationToken)
    {
        // With no declared exports there is nothing to walk, so no resolver or load context is
        // created.
        if (manifest.Exports.IsEmpty) return [];
        var resolver = new PluginAssemblyResolver(
            packageDirectory,
            manifest.Entry.Assembly,
            [],
            liveParents,
            prospectiveParents,
            manifest.Dependencies);
        using var metadata = new MetadataLoadContext(new MetadataResolver(resolver), typeof(object).Assembly.GetName().Name);
        // The collection expression copies the results into path pairs before the metadata context
        // is disposed on return.
        return [.. PluginExportClosure.Collect(
            manifest.Exports.Select(path => metadata.LoadFromAssemblyPath(resolver.PackageAssemblyPath(path))),
            assembly => !resolver.IsHostAssembly(assembly.GetName().Name),
            cancellationToken).Select(assembly =>
                new PluginAssemblyMetadataSource(Path.GetDirectoryName(assembly.Location)!, Path.GetFileName(assembly.Location)))];
    }

    private sealed class MetadataResolver(PluginAssemblyResolver resolver) : MetadataAssemblyResolver
    {
        public override Assembly Resolve(MetadataLoadContext context, AssemblyName assemblyName)
        {
            // A binding with no path throws, so a missing dependency fails the whole collection
            // rather than being skipped.
            var binding = resolver.ResolveManaged(assemblyName);
            if (binding.Path is null)
                throw new FileNotFoundException("Metadata dependency did not provide an assembly path.", assemblyName.FullName);
            return context.LoadFromAssemblyPath(binding.Path);
        }
    }
}
