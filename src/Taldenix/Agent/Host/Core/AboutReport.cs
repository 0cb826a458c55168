using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.InteropServices;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core;

/// <summary>Describes the running versions of Taldenix, its runtime, and every module.</summary>
public sealed record AboutReport(
    string AppVersion,
    string Build,
    string? SourceCommit,
    string SdkVersion,
    string Runtime,
    string OperatingSystem,
    ImmutableArray<AboutModule> Modules,
    string? ModulesUnavailable)
{
    /// <summary>Builds the report for the running process.</summary>
    /// <param name="app">The application assembly carrying the application version.</param>
    /// <param name="sdk">The SDK assembly carrying the SDK version.</param>
    /// <param name="runtime">The .NET runtime description.</param>
    /// <param name="osDescription">Operating system description, or the host's when omitted.</param>
    /// <param name="catalog">The running module snapshot, or nothing when there is none.</param>
    /// <param name="catalogUnavailable">Why modules could not be listed, to show instead of a list.</param>
    public static AboutReport From(
        Assembly app,
        Assembly sdk,
        string runtime,
        string? osDescription,
        PluginCatalogSnapshot? catalog,
        string? catalogUnavailable)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(sdk);
        ArgumentNullException.ThrowIfNull(runtime);

        string appVersion = ApplicationVersion.Describe(app);
        string build = ApplicationVersion.Build(app);
        string? commit = ApplicationVersion.Revision(app);
        string sdkVersion = ApplicationVersion.Describe(sdk);
        string operatingSystem = osDescription ?? RuntimeInformation.OSDescription;
        ImmutableArray<AboutModule> modules = catalog is null ? [] : ListModules(catalog);
        // When no snapshot is given the report always carries a reason, defaulting to "unknown",
        // so the text shows an unavailable line instead of an empty module list.
        string? unavailable = catalog is null ? (catalogUnavailable ?? "unknown") : null;
        return new AboutReport(appVersion, build, commit, sdkVersion, runtime, operatingSystem, modules, unavailable);
    }

    /// <summary>Renders the report as plain text: version, build, commit, SDK, runtime, system, modules.</summary>
    public string ToText()
    {
        List<string> lines =
        [
            $"Taldenix {this.AppVersion} (build {this.Build})",
            "Source commit: " + (this.SourceCommit ?? "unknown"),
            "SDK: " + this.SdkVersion,
            "Runtime: " + this.Runtime,
            "OS: " + this.OperatingSystem
        ];
        // A reason for unavailability replaces all module sections, even if the module list is
        // non-empty.
        if (this.ModulesUnavailable is not null)
        {
            lines.AddRange(["", "Modules: unavailable (" + this.ModulesUnavailable + ")"]);
        }
        else
        {
            (AboutModuleKind Kind, string Heading)[] groups =
            [
                (AboutModuleKind.Core, "Core modules"),
                (AboutModuleKind.Plugin, "Plugins"),
                (AboutModuleKind.Extension, "Extensions")
            ];
            foreach ((AboutModuleKind kind, string heading) in groups)
            {
                AboutModule[] members = [.. this.Modules.Where(module => module.Kind == kind)];
                // Groups without members are skipped, so no heading appears without entries
                // beneath it.
                if (members.Length == 0)
                {
                    continue;
                }

                lines.AddRange(["", heading]);
                lines.AddRange(members.Select(module => $"  {module.Name} ({module.Id}): {module.Version ?? "not running"}"));
            }
        }

        return string.Join("\n", lines);
    }

    private static ImmutableArray<AboutModule> ListModules(PluginCatalogSnapshot catalog)
    {
        IEnumerable<AboutModule> core = catalog.CoreRoles.Select(role => new AboutModule(
            role.RoleId,
            role.Candidates.FirstOrDefault(candidate => candidate.Candidate == role.Running?.Candidate)?.DisplayName ?? role.RoleId,
            AboutModuleKind.Core,
            role.Running?.Candidate.Version));
        IEnumerable<AboutModule> plugins = catalog.Families.Select(family =>
        {
            // A plugin shows its active generation's candidate, else the selected one, so a family
            // that is not running still gets its chosen display name.
            CandidateKey? shown = family.ActiveGeneration?.Candidate ?? family.SelectedCandidate;
            return new AboutModule(
                family.PluginId,
                family.Candidates.FirstOrDefault(candidate => candidate.Candidate == shown)?.DisplayName ?? family.PluginId,
                family.Kind == FeatureKind.Extension ? AboutModuleKind.Extension : AboutModuleKind.Plugin,
                family.ActiveGeneration?.Candidate.Version);
        });
        List<AboutModule> all = [];
        // Core modules come first, sorted by id; plugins and extensions follow, sorted by name
        // ignoring case, with ties broken by id, so the output order is stable.
        all.AddRange(core.OrderBy(module => module.Id, StringComparer.Ordinal));
        all.AddRange(plugins.OrderBy(module => module.Name, StringComparer.OrdinalIgnoreCase).ThenBy(module => module.Id, StringComparer.Ordinal));
        // Wraps the fresh array without copying; this is sound because the array is never touched
        // again after this point.
        return ImmutableCollectionsMarshal.AsImmutableArray(all.ToArray());
    }
}

/// <summary>One module of the report: its id, its name, its kind, and the version running, if any.</summary>
public sealed record AboutModule(string Id, string Name, AboutModuleKind Kind, string? Version);
