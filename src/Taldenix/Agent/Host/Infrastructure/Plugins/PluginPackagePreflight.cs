/*
 * Runs the pre-load checks on one plugin package and returns a single inspection holding the
 * manifest, entry-assembly metadata, layout, problems, warnings and prospective export sources. It
 * reads plugin.json first and stops at once if the file is absent or unreadable. Extensions get an
 * API-version check and, for the C# runtime only, library checks. Other kinds have their entry
 * assembly read, dependency checks run when a matching .deps.json exists, and exports collected
 * only if no problem has been found. Problems and warnings build up in local lists through each
 * stage.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Text.Json;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

internal static class PluginPackagePreflight
{
    internal static async Task<PluginPreflightInspection> InspectAsync(
        PluginPackageInventory inventory,
        PluginStartupLayoutPlanner layouts,
        INativeImageInspector nativeImages,
        Func<PluginPackageEntry, FileStream> openRead,
        ImmutableArray<Assembly> parentAssemblies,
        ImmutableArray<PluginAssemblyMetadataSource> prospectiveParents,
        CancellationToken cancellationToken)
    {
        // Matches only a non-directory entry whose canonical path is exactly "plugin.json", which
        // means the package root. SingleOrDefault throws InvalidOperationException if more than
        // one entry matches.
        var manifestEntry = inventory.Entries.SingleOrDefault(entry =>
            entry.CanonicalPath == "plugin.json" && !entry.IsDirectory);
        if (manifestEntry is null)
        {
            // With no manifest, nothing else can be checked, so the manifest, metadata and layout
            // are null and the warnings and sources are default arrays.
            return new PluginPreflightInspection(
                null,
                null,
                null,
                [
                    new PluginDiscoveryProblem(
                        inventory.DirectoryPath,
                        "manifest-invalid",
                        "plugin.json must be a regular file at the package root."),
                ],
                default,
                default);
        }

        PluginManifest manifest;
        try
        {
            await using var stream = openRead(manifestEntry);
            manifest = await PluginManifestReader.ReadAsync(stream, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is InvalidDataException or JsonException or ArgumentException or FormatException)
        {
            return new PluginPreflightInspection(
                null,
                null,
                null,
                [PluginPackageProblems.FromException(inventory.DirectoryPath, "manifest-invalid", error)],
                default,
                default);
        }

        var layoutInspection = layouts.Inspect(manifest, inventory.DirectoryPath);
        var declaredProblems = PluginPackageRequirements.Inspect(manifest, inventory);
        // Requirement problems go in before layout problems, so reported problems keep that order.
        var problems = new List<PluginDiscoveryProblem>(declaredProblems.Length + layoutInspection.Problems.Length);
        foreach (var problem in declaredProblems)
        {
            problems.Add(problem);
        }

        foreach (var problem in layoutInspection.Problems)
        {
            problems.Add(problem);
        }
        if (manifest.Kind == FeatureKind.Extension)
        {
            // Only Major and Minor take part in the check. For example, contract version 2.3.1 is
            // tested as "2.3".
            var apiVersion = $"{manifest.ContractVersion.Major}.{manifest.ContractVersion.Minor}";
            if (!ExtensionApiVersion.IsCompatible(ExtensionApiVersion.Current, apiVersion))
            {
                problems.Add(new PluginDiscoveryProblem(
                    inventory.DirectoryPath,
                    "api-incompatible",
                    $"Extension API version {apiVersion} is incompatible with {ExtensionApiVersion.Current}."));
            }
            // Library inspection applies only to C# extensions; other runtimes get no
            // library checks here.
            if (manifest.Extension is { Runtime: ExtensionRuntimeKind.Csharp })
            {
                problems.AddRange(
                    ExtensionLibraryInspector.Inspect(inventory, nativeImages, cancellationToken));
            }

            // Extensions return here, so they have no entry-assembly metadata, an empty warning
            // list and default sources. The contract-compatibility warning below is never computed
            // for them.
            return new PluginPreflightInspection(
                manifest,
                null,
                layoutInspection.Layout,
                [.. problems],
                [],
                default);
        }

        var warnings = new List<string>();
        // Warnings are gathered in one list. The inspectors below add to it through the
        // warnings.Add callback.
        var compatibilityWarning = PluginContractCompatibility.WarningFor(manifest.ContractVersion);
        if (compatibilityWarning is not null)
        {
            warnings.Add(compatibilityWarning);
        }

        PluginAssemblyMetadata? metadata = null;
        // If no file matches the declared entry assembly path, metadata stays null and this step
        // adds no problem of its own.
        var entryEntry = inventory.Entries.SingleOrDefault(entry =>
            entry.CanonicalPath == manifest.Entry.Assembly && !entry.IsDirectory);
        if (entryEntry is not null)
        {
            try
            {
                await using var stream = openRead(entryEntry);
                metadata = PluginAssemblyInspector.Read(
                    stream,
                    manifest.Entry.Type,
                    manifest.ContractVersion,
                    warnings.Add,
                    cancellationToken);
            }
            catch (Exception error) when (error is BadImageFormatException or InvalidDataException)
            {
                // An unreadable entry assembly is recorded as a problem. That leaves metadata
                // null, which also skips the dependency inspection.
                problems.Add(PluginPackageProblems.FromException(
                    inventory.DirectoryPath,
                    "entry-assembly-invalid",
                    error));
            }
        }

        // Dependency checks need readable metadata and a .deps.json next to the entry assembly.
        // For example, "lib/Foo.dll" needs "lib/Foo.deps.json" in the inventory.
        if (metadata is not null && inventory.Entries.Any(entry =>
                !entry.IsDirectory
                && entry.CanonicalPath ==
                Path.ChangeExtension(manifest.Entry.Assembly, ".deps.json")))
        {
            problems.AddRange(PluginDependencyInspector.Inspect(
                nativeImages,
                inventory.DirectoryPath,
                manifest.Entry,
                manifest.ContractVersion,
                [],
                warnings.Add,
                parentAssemblies,
                manifest.Exports,
                prospectiveParents,
                manifest.Dependencies,
                cancellationToken: cancellationToken));
        }

        var sources = ImmutableArray<PluginAssemblyMetadataSource>.Empty;
        // Export collection runs only for a package with no problems so far. Any of the listed
        // load or reflection failures becomes one export-invalid problem, and sources stays empty.
        if (problems.Count == 0)
        {
            try
            {
                sources = PluginProspectiveExports.Collect(
                    inventory.DirectoryPath,
                    manifest,
                    parentAssemblies,
                    prospectiveParents,
                    cancellationToken);
            }
            catch (Exception error) when (error is FileNotFoundException or FileLoadException or BadImageFormatException or
                InvalidDataException or TypeLoadException or ReflectionTypeLoadException or CustomAttributeFormatException or
                InvalidOperationException)
            {
                problems.Add(PluginPackageProblems.FromException(
                    inventory.DirectoryPath,
                    "export-invalid",
                    error));
            }
        }

        return new PluginPreflightInspection(
            manifest,
            metadata,
            layoutInspection.Layout,
            [.. problems],
            [.. warnings.Distinct(StringComparer.Ordinal)],
            sources);
    }
}
