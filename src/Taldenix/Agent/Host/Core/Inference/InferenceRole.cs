using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>The service role owning translation of one turn onto a backend.</summary>
public static class InferenceRole
{
    /// <summary>Current public role name.</summary>
    public const string Id = "core.inference";

    /// <summary>The bundled plugin owning <see cref="Id"/>.</summary>
    public const string BundledPluginId = "com.dortevel.agent.inference";

    /// <summary>The engine directory name beneath its plugin.</summary>
    /// <param name="version">The plugin version.</param>
    public static string PackageDirectory(string version) => "inference-" + version;

    /// <summary>The service contract of this role.</summary>
    public static CoreServiceContract Contract { get; } = new(Id, new Version(1, 0), typeof(ICoreInference));
}
