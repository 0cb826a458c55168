/*
 * Holds parameter names as an array beside a string-to-string description map.
 */
using System.Collections.Immutable;
namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed record ToolParameters(
    ImmutableArray<string> Names,
    IReadOnlyDictionary<string,string> Descriptions);
