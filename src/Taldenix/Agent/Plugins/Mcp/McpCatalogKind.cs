/*
 * Bit flags for catalog kinds that can be combined. All is Tools | Resources | Prompts, value 7.
 */
namespace Taldenix.Agent.Plugins.Mcp;

[Flags]
internal enum McpCatalogKind
{
    None = 0,
    Tools = 1,
    Resources = 2,
    Prompts = 4,
    All = Tools | Resources | Prompts
}
