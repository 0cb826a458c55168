namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Problems found in a plugin tool declaration.
/// </summary>
public enum ToolWarningKind
{
    /// <summary>
    /// The tool is not listed.
    /// </summary>
    NotListed,
    /// <summary>
    /// Another tool uses the same name.
    /// </summary>
    DuplicateName,
    /// <summary>
    /// The name is reserved.
    /// </summary>
    ReservedName,
    /// <summary>
    /// The description is too long.
    /// </summary>
    DescriptionTooLong,
    /// <summary>
    /// A parameter has no description.
    /// </summary>
    ParameterUndescribed,
    /// <summary>
    /// A parameter is too long.
    /// </summary>
    ParameterTooLong,
    /// <summary>
    /// Parameters conflict with one another.
    /// </summary>
    ParameterClash,
}
