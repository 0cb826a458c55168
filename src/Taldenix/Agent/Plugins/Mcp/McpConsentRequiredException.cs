using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// Refusal to launch a server whose launch authorization has not been decided in the active scope.
/// </summary>
internal sealed class McpConsentRequiredException : Exception
{
    /// <summary>
    /// Carries the caller's wording so the refusal can name which server and scope still need a
    /// decision.
    /// </summary>
    public McpConsentRequiredException(string message) : base(message)
    {
    }
}
