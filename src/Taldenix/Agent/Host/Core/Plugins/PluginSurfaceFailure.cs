/*
 * Holds one plugin failure with the plugin id, version, generation id and core roles from its
 * generation, plus the surface id. From reads Message and StackTrace each inside its own
 * try/catch, so a throwing override leaves that field null instead of escaping. The type name
 * comes from GetType, which runs no plugin code. Without builds the same record with all exception
 * fields null.
 */
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>One plugin-code failure, safe for production diagnostics.</summary>
public sealed record PluginSurfaceFailure(
    string PluginId, string Version, Guid GenerationId, string SurfaceId,
    ImmutableArray<string> CoreRoleIds, string? ExceptionType,
    string? Message, string? StackTrace)
{
    /// <summary>Captures safe diagnostics without invoking foreign exception code.</summary>
    public static PluginSurfaceFailure From(
        PluginGenerationLifetime generation, string surfaceId, Exception error)
    {
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(error);
        string? message;
        try { message = error.Message; }
        catch (Exception) { message = null; }
        string? stack;
        try { stack = error.StackTrace; }
        catch (Exception) { stack = null; }
        return new(
            generation.PluginId, generation.Version, generation.GenerationId,
            surfaceId, generation.CoreRoleIds, error.GetType().FullName,
            message, stack);
    }

    /// <summary>Represents a failure whose exception identity cannot be trusted.</summary>
    public static PluginSurfaceFailure Without(
        PluginGenerationLifetime generation, string surfaceId)
    {
        ArgumentNullException.ThrowIfNull(generation);
        return new(
            generation.PluginId, generation.Version, generation.GenerationId,
            surfaceId, generation.CoreRoleIds, null, null, null);
    }
}
