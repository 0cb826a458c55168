/*
 * Holds three fixed limits: 100 pages, 10,000 entries and nesting depth 64.
 */
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

internal static class McpCatalogBounds
{
    internal const int MaxPages = 100;
    internal const int MaxEntries = 10000;
    internal const int MaxDepth = 64;
}
