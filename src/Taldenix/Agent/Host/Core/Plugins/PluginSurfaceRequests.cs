/*
 * Validates a plugin's surface attachment request and returns a copy with the target frozen and
 * the arguments cloned. Any ArgumentException raised during validation, including from the target
 * freeze, is rethrown with the plugin id and operation prefixed to the message. It keeps the
 * parameter name and the original exception as the inner exception.
 */
using System.Text.Json;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Converts caller-owned attachment input into immutable host input.</summary>
public static class PluginSurfaceRequests
{
    /// <summary>Freezes descriptor-facing request fields, preserving the declaration id.</summary>
    public static SurfaceAttachmentRequest Freeze(string pluginId, string operation,
        SurfaceAttachmentRequest request)
    {
        // These two are checked outside the try, so their errors are not rewrapped.
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        try
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentException.ThrowIfNullOrWhiteSpace(request.SurfaceId);
            var target = PluginTargetQuerySyntax.Freeze(request.Target);
            if (!Enum.IsDefined(request.Presentation))
                throw new ArgumentException("Presentation is unknown.", nameof(request));
            // CurrentWindow accepts five triggers; every other presentation accepts only
            // Activation. Example: a non-CurrentWindow presentation with Connect is rejected.
            if (request.Presentation == SurfacePresentation.CurrentWindow
                    ? request.Trigger is not (
                        SurfaceTrigger.Explicit or SurfaceTrigger.Activation or
                        SurfaceTrigger.Connect or SurfaceTrigger.Reconnect or
                        SurfaceTrigger.WorkflowOpen)
                    : request.Trigger != SurfaceTrigger.Activation)
                throw new ArgumentException(
                    "Trigger is unsupported for this presentation.",
                    nameof(request));
            // A missing scope or missing id passes; only an id explicitly set to Guid.Empty is
            // rejected.
            if (request.Scope?.ProjectId == Guid.Empty ||
                request.Scope?.SessionId == Guid.Empty)
                throw new ArgumentException("Scope IDs cannot be empty when supplied.",
                    nameof(request));
            return request with
            {
                Target = target,
                Arguments = request.Arguments is { } arguments ? arguments.Clone() : null
            };
        }
        catch (ArgumentException error)
        {
            throw new ArgumentException(
                $"Plugin '{pluginId}' {operation}: {error.Message}",
                error.ParamName, error);
        }
    }
}
