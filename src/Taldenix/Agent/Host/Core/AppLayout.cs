namespace Taldenix.Agent.Host.Core;

/// <summary>Kind of module.</summary>
public enum AboutModuleKind
{
    /// <summary>
    /// Part of the core application itself.
    /// </summary>
    Core,
    Plugin,
    Extension,
}

/// <summary>Platform-specific locations resolved once at startup from the running application's shape.</summary>
public interface IAppLayout
{
    /// <summary>
    /// Absolute path of the directory containing the installed application. An empty string on
    /// platforms without an installed application layout.
    /// </summary>
    string ApplicationRoot { get; }

    /// <summary>
    /// Absolute path of the Python SDK directory. An empty string on platforms without an
    /// installed application layout.
    /// </summary>
    string PythonSdk { get; }

    /// <summary>
    /// Absolute path of the bundled plugins root. An empty string on platforms without an
    /// installed application root.
    /// </summary>
    string BundledPluginsRoot { get; }

    /// <summary>Absolute path of the bundled extensions root.</summary>
    string BundledExtensionsRoot { get; }

    /// <summary>Absolute path of the window/taskbar icon, or an empty string when not bundled.</summary>
    string WindowIcon { get; }

    /// <summary>
    /// The directory of bundled tools; an empty string where the platform has nothing to locate.
    /// </summary>
    string BundledToolDirectory { get; }

    /// <summary>Path to the host executable the extension subprocess is launched from.</summary>
    string ExtensionHostExecutable { get; }

    /// <summary>Path to the host executable the engine subprocess is launched from.</summary>
    string EngineHostExecutable { get; }
}
