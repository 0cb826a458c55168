/*
 * Immutable bundle of published tools, tool-source producers, parameters and help, each held as a
 * string-keyed immutable dictionary.
 */
using System.Collections.Immutable;
namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed record PluginToolRegistrations(
    ImmutableDictionary<string,PublishedPluginTool> Tools,
    ImmutableDictionary<string,PublishedPluginToolProducer> Sources,
    ImmutableDictionary<string,string> Parameters,
    ImmutableDictionary<string,PublishedToolHelp> Help);
