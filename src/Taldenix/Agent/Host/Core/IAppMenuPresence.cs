namespace Taldenix.Agent.Host.Core;

/// <summary>Whether the desktop shell has one application-level menu set.</summary>
public interface IAppMenuPresence
{
    /// <summary>
    /// When true, the shell already has one application-level menu set.
    /// </summary>
    bool HasAppMenu { get; }
}
