/*
 * Keeps the latest failure per generation and surface, plus whole-generation failures that apply
 * to every surface of that generation. A released set records surfaces whose removal finished
 * while their generation stayed failed, so the generation failure no longer shows for them. TryGet
 * prefers a surface failure, then falls back to the generation failure.
 */
using System.Collections.Immutable;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Last-failure/unavailable memory for plugin-owned surfaces.</summary>
public sealed class PluginSurfaceFailures
{
    private readonly object gate = new();
    /// <summary>
    /// Keyed by generation and surface; a later failure for the same pair overwrites the earlier
    /// one.
    /// </summary>
    private readonly Dictionary<(Guid Generation, string Surface), PluginSurfaceFailure> failures = new();
    private readonly Dictionary<Guid, PluginSurfaceFailure> generations = new();
    /// <summary>
    /// Only meaningful for generations present in the generation map.
    /// </summary>
    private readonly HashSet<(Guid Generation, string Surface)> released = new();

    /// <summary>Records one plugin-code failure.</summary>
    public void Record(PluginSurfaceFailure failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        lock (gate)
        {
            failures[(failure.GenerationId, failure.SurfaceId)] = failure;
            // A new surface failure cancels any earlier release of that surface.
            released.Remove((failure.GenerationId, failure.SurfaceId));
        }
        Write(failure, "surface");
    }

    /// <summary>Records a foreign lifetime failure whose exception cannot be trusted.</summary>
    public void RecordGeneration(PluginSurfaceFailure failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        lock (gate)
        {
            generations[failure.GenerationId] = failure;
            // A new generation failure clears all of that generation's releases, so every surface
            // shows it again.
            released.RemoveWhere(surface => surface.Generation == failure.GenerationId);
        }
        Write(failure, "generation");
    }

    private static void Write(PluginSurfaceFailure failure, string scope) =>
        Log.Error(
            "Plugin {Scope} failed: {PluginId} {Version} generation {GenerationId} surface {SurfaceId}: {ExceptionType}\n{StackTrace}",
            scope, failure.PluginId, failure.Version, failure.GenerationId, failure.SurfaceId,
            failure.ExceptionType, failure.StackTrace);

    /// <summary>Gets whether the generation no longer trusts any of its surfaces.</summary>
    public bool IsGenerationFailed(Guid generationId)
    {
        lock (gate)
            return generations.ContainsKey(generationId);
    }

    /// <summary>Gets generic unavailable presentation information.</summary>
    public bool TryGet(Guid generationId, string surfaceId,
        out PluginSurfaceFailure failure)
    {
        ArgumentNullException.ThrowIfNull(surfaceId);
        lock (gate)
        {
            // A surface-specific failure wins over a generation failure.
            if (failures.TryGetValue((generationId, surfaceId), out failure!))
                return true;
            if (generations.TryGetValue(generationId, out var generation) &&
                !released.Contains((generationId, surfaceId)))
            {
                // The generation failure is copied with the requested surface id, leaving the
                // stored record unchanged.
                failure = generation with { SurfaceId = surfaceId };
                return true;
            }
            return false;
        }
    }

    /// <summary>Removes completed removal state.</summary>
    public bool Remove(Guid generationId, string surfaceId)
    {
        ArgumentNullException.ThrowIfNull(surfaceId);
        lock (gate)
        {
            var result = failures.Remove((generationId, surfaceId));
            // A release is recorded only for a failed generation; the result is true when either a
            // surface failure was removed or a new release was added.
            if (generations.ContainsKey(generationId))
                result |= released.Add((generationId, surfaceId));
            return result;
        }
    }
}
