using System;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>A catalogue operation that failed, with the operation and the reason.</summary>
internal sealed class McpCatalogException(string operation, string reason) : Exception(reason)
{
    /// <summary>
    /// Names the catalogue operation that failed, kept apart from Reason.
    /// </summary>
    internal string Operation { get; } = operation;

    internal string Reason { get; } = reason;
}
