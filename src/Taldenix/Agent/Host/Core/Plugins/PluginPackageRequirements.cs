/*
 * Reports the files a manifest needs but a package inventory lacks, as discovery problems rather
 * than exceptions. Extensions are checked only for source layout and return before any other
 * check. A Python runtime needs a module derived from the entry type; any other runtime needs at
 * least one .cs file under the source folder. Every other kind gets a minimum host SDK check, then
 * must contain the entry assembly, each export and the assembly's .deps.json. Matching is ordinal,
 * so a file present with different case counts as missing.
 */
using System.Collections.Immutable;
using System.Linq;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Checks that a package inventory contains the load-critical files declared by its manifest.</summary>
public static class PluginPackageRequirements
{
    /// <summary>Returns missing files using exact canonical package paths.</summary>
    public static ImmutableArray<PluginDiscoveryProblem> Inspect(
        PluginManifest manifest,
        PluginPackageInventory inventory)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(inventory);
        var problems = new List<PluginDiscoveryProblem>();
        // Directories are excluded, and the ordinal set means case must match exactly.
        var files = inventory.Entries.Where(entry => !entry.IsDirectory).Select(entry => entry.CanonicalPath).ToHashSet(StringComparer.Ordinal);

        if (manifest.Kind == FeatureKind.Extension)
        {
            // For extensions Entry.Assembly names a source folder; the trailing slash keeps "src"
            // from matching files under "src2/".
            var sourceRoot = manifest.Entry.Assembly + "/";
            if (manifest.Extension?.Runtime == ExtensionRuntimeKind.Python)
            {
                // The module path is the entry type minus its last dotted part: folder "src" and
                // type "tools.search.Finder" need "src/tools/search.py" or
                // "src/tools/search/__init__.py". A type with no dot leaves packageParts empty and
                // is always reported.
                var packageParts = manifest.Entry.Type.Contains('.', StringComparison.Ordinal)
                    ? manifest.Entry.Type[..manifest.Entry.Type.LastIndexOf('.')] : string.Empty;
                var package = sourceRoot + packageParts.Replace('.', '/');
                if (packageParts.Length == 0 || !files.Contains(package + ".py") && !files.Contains(package + "/__init__.py"))
                {
                    problems.Add(new PluginDiscoveryProblem(inventory.DirectoryPath, "missing-package-file", $"The source folder {manifest.Entry.Assembly} has no module for the entry type {manifest.Entry.Type}."));
                }
            }
            else if (!files.Any(file => file.StartsWith(sourceRoot, StringComparison.Ordinal) && file.EndsWith(
                ".cs",
                StringComparison.Ordinal)))
            {
                problems.Add(new PluginDiscoveryProblem(
                    inventory.DirectoryPath,
                    "missing-package-file",
                    "The source folder " + manifest.Entry.Assembly + " contains no C# files."));
            }

            // Extensions return here, skipping the SDK check and the assembly file checks.
            return [.. problems];
        }

        var sdkProblem = PluginContractCompatibility.MinimumHostSdkError(manifest.MinimumHostSdkVersion);
        if (sdkProblem is not null)
        {
            problems.Add(new PluginDiscoveryProblem(
                inventory.DirectoryPath,
                "minimum-host-sdk-incompatible",
                sdkProblem));
        }

        // The entry assembly is put first and its .deps.json last; ChangeExtension turns
        // "bin/Foo.dll" into "bin/Foo.deps.json". Distinct keeps an export that repeats the
        // assembly from being reported twice.
        foreach (var requiredFile in manifest.Exports
                     .Prepend(manifest.Entry.Assembly)
                     .Append(Path.ChangeExtension(manifest.Entry.Assembly, ".deps.json"))
                     .Distinct(StringComparer.Ordinal))
        {
            if (!files.Contains(requiredFile))
            {
                problems.Add(new PluginDiscoveryProblem(
                    inventory.DirectoryPath,
                    "missing-package-file",
                    "Required package file is missing or has different case: " + requiredFile));
            }
        }

        // Problems accumulate rather than stopping at the first; a complete package yields an
        // empty array.
        return [.. problems];
    }
}
