using Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The exact service contract and package identity of the bundled lower-left sessions view.</summary>
public static class SessionsRole
{
    /// <summary>
    /// Package id and service id are separate keys; changing either breaks lookup of the bundled
    /// plugin or its contract.
    /// </summary>
    public const string BundledPluginId = "com.dortevel.agent.sessions";
    public const string Id = "core.sessions";
    /// <summary>
    /// Contract pins version 1.0 and the sessions interface type.
    /// </summary>
    public static CoreServiceContract Contract { get; } = new(Id, new Version(1, 0), typeof(ICoreSessions));

    /// <summary>Reproducible artifact directory for one bundled sessions version.</summary>
    public static string PackageDirectory(string version) => $"sessions-{version}";
}

/// <summary>The exact service contract and package identity of the bundled session storage provider.</summary>
public static class SessionStoreRole
{
    public const string BundledPluginId = "com.dortevel.agent.session-store.sqlite";
    public const string Id = "core.session-store";
    /// <summary>
    /// Contract pins version 1.0 and the storage interface type.
    /// </summary>
    public static CoreServiceContract Contract { get; } = new(Id, new Version(1, 0), typeof(ISessionStore));

    /// <summary>Reproducible artifact directory for one bundled storage version.</summary>
    public static string PackageDirectory(string version) => $"session-store-sqlite-{version}";
}
