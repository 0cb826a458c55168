/*
 * A record pairs a feature name with a tool identifier, compared by value.
 */
namespace Taldenix.Agent.Host.Core.Session;

public sealed record ToolOrigin(string Feature, string ToolId);
