using System;
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Core.Git;

/// <summary>Constants for the built-in Git core-service role.</summary>
public static class GitRole
{
    /// <summary>Private embedded plugin manifest identifier.</summary>
    public const string BundledPluginId = "taldenix.core-git";

    /// <summary>Final core-service role identifier.</summary>
    public const string Id = "core.git";

    /// <summary>The exact bundled Git package directory for a resolved pin.</summary>
    public static string PackageDirectory(string version) => "git-" + version;

    /// <summary>Public Git service contract metadata.</summary>
    public static CoreServiceContract Contract { get; } = new(Id, new Version(1, 0), typeof(ICoreGit));
}
