namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Kind of installable feature.
/// </summary>
public enum FeatureKind
{
    /// <summary>
    /// A plugin feature.
    /// </summary>
    Plugin,
    /// <summary>
    /// An extension feature.
    /// </summary>
    Extension,
}

/// <summary>
/// Runtime an extension runs in.
/// </summary>
public enum ExtensionRuntimeKind
{
    /// <summary>
    /// The extension runs C# code.
    /// </summary>
    Csharp,
    /// <summary>
    /// The extension runs Python code.
    /// </summary>
    Python,
}
