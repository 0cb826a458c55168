namespace Taldenix.Agent.Remote;

/// <summary>
/// One plugin's row on the remote configuration plane.
/// </summary>
public sealed record RemoteConfigPlugin(string PluginId, string Name, string? Version, bool Enabled, bool Core);

/// <summary>
/// A configured project.
/// </summary>
public sealed record RemoteConfigProject(Guid ProjectId, string Name);

/// <summary>
/// The configuration view over the remote data plane: the host's plugins, its
/// settings pages, and its configured projects, projected into wire-safe rows.
/// </summary>
public sealed record RemoteConfig(
    IReadOnlyList<RemoteConfigPlugin> Plugins,
    IReadOnlyList<RemoteSettingsPage> Pages,
    IReadOnlyList<RemoteConfigProject> Projects);
