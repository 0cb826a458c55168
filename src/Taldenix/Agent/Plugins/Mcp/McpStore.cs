/*
 * Names four stores: user file, repository file, Taldenix and Shipped.
 */
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

internal enum McpStore
{
    UserFile,

    RepositoryFile,

    Taldenix,

    Shipped
}
