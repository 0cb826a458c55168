/*
 * Immutable record that carries what a surface instance receives: its instance id, scope, target
 * snapshot, optional JSON arguments and a cancellation lifetime.
 */
using System.Text.Json;
using Taldenix.Agent.Common.UI.Composition;

namespace Taldenix.Agent.Plugin;

public sealed record SurfaceContext(
    Guid InstanceId,
    SurfaceScopeContext Scope,
    UiTargetSnapshot Target,
    JsonElement? Arguments,
    CancellationToken Lifetime);
