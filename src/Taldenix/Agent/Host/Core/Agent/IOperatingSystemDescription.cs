namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>Describes the operating system the host runs on.</summary>
public interface IOperatingSystemDescription
{
    /// <summary>
    /// A human-readable description of the running system.
    /// </summary>
    string Describe();
}
