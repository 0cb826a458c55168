/*
 * Record pairing a target contribution key and surface scope with optional JSON arguments.
 */
using Taldenix.Agent.Common.UI.Composition;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

public sealed record PanelInvocation(
    ContributionKey Target,
    SurfaceScopeContext Scope,
    JsonElement? Arguments = null);
