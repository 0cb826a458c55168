using System.Collections.Immutable;
using Taldenix.Agent.Plugin;
using Taldenix.Persist;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Result of a selection or acceptance operation.</summary>
public sealed record InstalledSelection(bool Enabled, ImmutableArray<PluginActivationResult> Results);

/// <summary>The healthy core providers plus the departed and affected families.</summary>
public sealed record CoreDependentRestoration(
    ImmutableArray<CoreRoleCandidate> HealthyProviders,
    ImmutableArray<string> DepartedCoreFamilies,
    ImmutableArray<string> AffectedFamilies);

/// <summary>Requests installation of one archive.</summary>
public sealed record PluginImportRequest(string SourcePath)
{
    /// <summary>
    /// Defaults to true, so an import replaces an already loaded copy unless the request turns this
    /// off.
    /// </summary>
    public bool ReplaceLoaded { get; init; } = true;
}

/// <summary>Stable identity for the plugin-management core service.</summary>
public static class PluginManagementRole
{
    /// <summary>
    /// The bundled plugin id and the service id are different strings; each is used in its own
    /// place and they must not be swapped.
    /// </summary>
    public const string BundledPluginId = "com.dortevel.agent.plugin-management";
    public const string Id = "core.plugin-management";

    /// <summary>The versioned bundled plugin directory name.</summary>
    public static string PackageDirectory(string version) => "plugin-management-" + version;

    /// <summary>
    /// Consumers bind to this id, version 1.0 and the IPluginManagement interface; changing any of
    /// them changes the contract they match.
    /// </summary>
    public static CoreServiceContract Contract { get; } = new(
        Id,
        new Version(1, 0),
        typeof(IPluginManagement));
}

/// <summary>Retained recovery anchor for one core family.</summary>
public sealed record RetainedCorePackage(
    CandidateKey Candidate,
    string PackageFingerprint,
    string ServiceBuildDigest);

/// <summary>The association between a package and its retained origin.</summary>
public sealed record CorePackageSourceReceipt(
    CandidateKey OriginalCandidate,
    CandidateKey RetainedCandidate,
    string PackageFingerprint,
    string ServiceBuildDigest);
