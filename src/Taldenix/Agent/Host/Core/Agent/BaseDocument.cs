namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>The document an agent's instructions are based on.</summary>
public enum BaseDocument
{
    /// <summary>
    /// Instructions rest on the vendor's document.
    /// </summary>
    VendorInstructions,
    /// <summary>
    /// Instructions rest on the system defaults.
    /// </summary>
    SystemDefaults,
}
