using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Immutable record describing one add-on. Optional sections are init-only properties whose
/// collections default to Empty, never default(ImmutableArray), so callers can enumerate Publishes,
/// Secrets, Accounts, Dependencies and the rest without checking IsDefault first. Equality is
/// record equality, and ImmutableArray compares by reference, so two manifests with equal-content
/// but separately built arrays do not compare equal.
/// </summary>
public sealed record PluginManifest(
    string Id,
    string Name,
    string Version,
    string Description,
    System.Version ContractVersion,
    PluginEntryDeclaration Entry,
    Taldenix.Agent.Sdk.PluginSettingsDefinition Settings,
    ImmutableArray<PluginSurfaceDeclaration> Surfaces,
    ImmutableArray<PluginCommandDeclaration> Commands,
    ImmutableArray<PluginToolDeclaration> Tools,
    ImmutableArray<PluginToolSourceDeclaration> ToolSources,
    ImmutableArray<string> InstructionHandlers,
    ImmutableArray<string> Capabilities)
{
    /// <summary>
    /// Bus topics this plugin intends to publish, declared in the source manifest. The
    /// host advertises these as publisher authorizations at bootstrap so the
    /// plugin-to-bus ACL governance pipeline can enforce publish rights and emit
    /// <c>AclDecision</c> audit events. Optional; defaults to none.
    /// </summary>
    public ImmutableArray<BusTopicDeclaration> Publishes { get; init; } =
        ImmutableArray<BusTopicDeclaration>.Empty;

    /// <summary>
    /// Secrets this plugin needs, declared in the source manifest. The host seeds the declared
    /// names and sensitivity into the Secrets table at registration; plugins then read
    /// decrypted values through the host-owned secret broker rather than touching the
    /// table, keeping key custody in the host. Optional; defaults to none.
    /// </summary>
    public ImmutableArray<SecretDeclaration> Secrets { get; init; } =
        ImmutableArray<SecretDeclaration>.Empty;

    /// <summary>
    /// External account connections this plugin needs, declared in the source manifest. The host seeds
    /// the declared (Group, Item, Kinds) into the Accounts table at registration; plugins then read the
    /// resolved non-secret values (e.g. discoverUrl) and the decrypted BearerToken/ApiKey through the
    /// account catalog. Optional; defaults to none.
    /// </summary>
    public ImmutableArray<AccountDeclaration> Accounts { get; init; } =
        ImmutableArray<AccountDeclaration>.Empty;

    /// <summary>
    /// Token-group namespaces this plugin contributes for the composer's <c>{##namespace_name}</c>
    /// inserts, declared in the source manifest. At bootstrap the host collects them and hands
    /// them to the host Inserts catalog, which merges them into the same composer-insert
    /// namespace registry plugin composer-insert tools use. Optional; defaults to none.
    /// </summary>
    public ImmutableArray<string> ComposerNamespaces { get; init; } =
        ImmutableArray<string>.Empty;

    /// <summary>
    /// Other plugins this plugin requires at runtime, declared in the manifest with an optional
    /// version constraint each. The host installs and enables a dependency before this plugin
    /// and enforces reverse-dependency protection against uninstalling it. Optional; defaults
    /// to none.
    /// </summary>
    public ImmutableArray<PluginDependencyDeclaration> Dependencies { get; init; } =
        ImmutableArray<PluginDependencyDeclaration>.Empty;

    /// <summary>
    /// Docs export namespaces this plugin publishes for other plugins to consume, declared in the
    /// manifest. The host merges a plugin's exports into the shared exported set used by namespace
    /// resolution, subject to the existing ownership and version-pin rules. Optional; defaults to
    /// none.
    /// </summary>
    public ImmutableArray<string> Exports { get; init; } =
        ImmutableArray<string>.Empty;

    /// <summary>
    /// Host services this plugin publishes for other plugins to call,
    /// declared in the manifest. A consumer reaches one through <c>AgentPluginContext.CallAsync</c>;
    /// the host resolves it to this plugin and invokes it via <c>AgentPlugin.InvokeAsync</c>. The
    /// wire request/response schemas are named here so a tool can report them. Optional; defaults to
    /// none.
    /// </summary>
    public ImmutableArray<PluginServiceExportDeclaration> ServiceExports { get; init; } =
        ImmutableArray<PluginServiceExportDeclaration>.Empty;

    /// <summary>
    /// Lowest host SDK version this plugin works with. Populated from the plugin's
    /// <c>[AgentPlugin]</c> attribute's <c>MinimumHostSdkVersion</c>; null for sources that
    /// don't declare it. The host validates it against its own SDK at install/startup
    /// (Error when higher, Warning when behind but not the minimum).
    /// </summary>
    public System.Version? MinimumHostSdkVersion { get; init; }

    /// <summary>
    /// Feature-class group this plugin is assigned to, from its source <c>[AgentPlugin]</c>
    /// attribute. Null when the source doesn't specify one.
    /// </summary>
    public string? PluginRole { get; init; }

    /// <summary>
    /// Ordered, possibly-empty list of named roles this plugin claims. Optional; defaults to none.
    /// </summary>
    public ImmutableArray<PluginRoleDeclaration> Roles { get; init; } =
        ImmutableArray<PluginRoleDeclaration>.Empty;

    /// <summary>
    /// Whether this plugin subscribes to encryption bus topics (<c>plugin.encryption.ready</c>
    /// /<c>plugin.encryption.lock-state</c>) instead of pulling the encryption secret accessors
    /// directly.
    /// </summary>
    public bool EncryptionSubscriber { get; init; }

    /// <summary>
    /// Optional text tied to removing this plugin's data; null when not set. The shown code puts no
    /// rule on its content.
    /// </summary>
    public string? DataRemovalPrompt { get; init; }

    /// <summary>
    /// No initializer, so a manifest that never sets it gets the enum's zero value rather than a
    /// value chosen for the plugin.
    /// </summary>
    public FeatureKind Kind { get; init; }

    /// <summary>
    /// Optional extension declaration; null when the manifest declares none, so readers must check
    /// for null before use.
    /// </summary>
    public ExtensionDeclaration? Extension { get; init; }

    /// <summary>
    /// The project's room profiles as authored in the source manifest (declared
    /// DispositionRule lists per provide). Authoritative over a profile directory found on
    /// disk.
    /// </summary>
    public ImmutableArray<ShippedProfile> Profiles { get; init; } = ImmutableArray<ShippedProfile>.Empty;

    /// <summary>
    /// String key-value pairs declared by the plugin for discovery-level metadata.
    /// Optional; defaults to none.
    /// </summary>
    public ImmutableDictionary<string, string> Parameters { get; init; }
        = ImmutableDictionary<string, string>.Empty;
}

// ---------------------------------------------------------------------------
// Room profiles
// ---------------------------------------------------------------------------

/// <summary>
/// A participating room profile as shipped in a project's <c>.dse</c> file or authored in a
/// plugin source manifest: its namespace name plus the declared list of disposition rules per
/// provide. Lives here among the manifest declarations; installed-profile state
/// (<c>DiscoveredProfile</c>, <c>ProfileMemberState</c>) is in
/// <c>Taldenix.Agent.Host.Features</c>.
/// </summary>
public sealed record ShippedProfile(
    string Name,
    ImmutableArray<ShippedProfileRole> Roles,
    ImmutableArray<ShippedProfileEntry> Entries);
