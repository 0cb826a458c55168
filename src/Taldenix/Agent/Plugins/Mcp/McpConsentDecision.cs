/*
 * Three-way consent outcome, keeping NotDecided apart from an explicit decline.
 */
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

internal enum McpConsentDecision
{
    Approved,
    Declined,
    NotDecided
}
