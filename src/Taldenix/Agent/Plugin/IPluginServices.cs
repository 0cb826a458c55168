using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Shared services passed between plugins by role and export id, plus the host's logger factory.
/// </summary>
public interface IPluginServices
{
    /// <summary>
    /// Loads this plugin's declaration, then its implementation,
    /// and imports the service from the host's catalog using the role id and export id from its interface path.
    /// Exceptions flow out unchanged for the caller to await and observe directly;
    /// a fixed interface path has been cast to a different role before this call, where a dynamic target identifier is
    /// left to the role to interpret at call time.
    /// </summary>
    T Import<T>( string roleId, string exportId ) where T : class;

    /// <summary>True if the service was available; may throw if the built-in dependencies are not declared.</summary>
    bool TryImport<T>( string roleId, string exportId, [NotNullWhen( true )] out T? service ) where T : class;

    /// <summary>
    /// Registers an implementation under the interface path this plugin declared, or fails if one holder already has it.
    /// </summary>
    void Export<T>( string exportId, T service ) where T : class;

    /// <summary>
    /// The host's logger factory, for a plugin's own OpenTelemetry logs: provide one driving that
    /// plugin's own file exporters and the Grafana one under its own service name, while the
    /// host's own telemetry still reaches that same Grafana (not remote or OTLP), rather than
    /// leaking the plugin's logs into the host's own files.
    /// </summary>
    ILoggerFactory Logging { get; }
}
