/*
 * Keeps a table that maps each session name to the connection that registered it and that
 * registration's serialized tools list. Register and unregister change the table, and list returns
 * the stored bytes. Call forwards the request as a callback to the registering connection through
 * Control and relays the result. ReleaseAsync removes every session of a connection, and all table
 * access goes through one lock.
 */
using System.Text.Json;
using Taldenix.LocalServices;

namespace Taldenix.Inference.Connect.HostTools;

/// <summary>Routes peer requests through registrations made by control owners.</summary>
internal sealed class HostToolsRouter
{
    /// <summary>
    /// Must be set before any call request arrives, since call uses it without a null check.
    /// </summary>
    internal ServiceControlHost? Control { get; set; }

    internal async ValueTask<ServiceOperationResult> HandleAsync(
        ServiceRequestContext context,
        CancellationToken cancellationToken)
    {
        switch (context.Request.Operation)
        {
            case "register":
            {
                HostToolsRegistration registration = await ReadAsync<HostToolsRegistration>(context, cancellationToken).ConfigureAwait(false);
                // A later registration for the same session replaces the earlier one, even from
                // another connection. The tools list is serialized once here, so list can return
                // the bytes unchanged.
                using (_gate.EnterScope())
                {
                    _routes[registration.Session] = new Route(
                        context.ConnectionId,
                        JsonSerializer.SerializeToUtf8Bytes(registration.ToolsList));
                }

                return new ServiceOperationResult(Taldenix.LocalServices.Contracts.ServiceResultStatus.Success);
            }
            case "unregister":
            {
                HostToolsSession request = await ReadAsync<HostToolsSession>(context, cancellationToken).ConfigureAwait(false);
                using (_gate.EnterScope())
                {
                    // Only the connection that owns a route can remove it. Unregistering an
                    // unknown or foreign session still reports success.
                    if (_routes.TryGetValue(request.Session, out Route? route) &&
                        route.ConnectionId == context.ConnectionId)
                    {
                        _ = _routes.Remove(request.Session);
                    }
                }

                return new ServiceOperationResult(Taldenix.LocalServices.Contracts.ServiceResultStatus.Success);
            }
            case "list":
            {
                HostToolsSession request = await ReadAsync<HostToolsSession>(context, cancellationToken).ConfigureAwait(false);
                Route? route = Find(request.Session);
                // Each response wraps the stored array in a new MemoryStream, so concurrent list
                // calls do not share a stream position.
                return route is null
                    ? UnknownSession()
                    : new ServiceOperationResult(Taldenix.LocalServices.Contracts.ServiceResultStatus.Success, new MemoryStream(route.ToolsList));
            }
            case "call":
            {
                HostToolsCall request = await ReadAsync<HostToolsCall>(context, cancellationToken).ConfigureAwait(false);
                Route? route = Find(request.Session);
                if (route is null)
                {
                    return UnknownSession();
                }

                // The remaining time becomes the callback timeout in milliseconds, truncated and
                // clamped to the range 1 to int.MaxValue. For example, 2.5 s left gives 2500, and
                // an expired deadline gives 1.
                int timeout = (int)Math.Clamp(context.RemainingTime.TotalMilliseconds, 1, int.MaxValue);
                ServiceCallbackResult? result = await Control!
                    .CallbackAsync(
                        route.ConnectionId,
                        context.Request.RequestId,
                        "call",
                        JsonSerializer.SerializeToElement(request, HostToolsProtocol.Json),
                        timeout,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Only a success with a payload is re-serialized as the response body; any other
                // result passes its status and error through.
                return result is { Status: Taldenix.LocalServices.Contracts.ServiceResultStatus.Success, Payload: { } payload }
                    ? new ServiceOperationResult(Taldenix.LocalServices.Contracts.ServiceResultStatus.Success, new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(payload)))
                    : new ServiceOperationResult(result!.Status, Error: result.Error);
            }
            // Unknown operations get a client error carrying a fresh error id.
            default:
                return new ServiceOperationResult(
                    Taldenix.LocalServices.Contracts.ServiceResultStatus.ClientError,
                    Error: new Taldenix.LocalServices.Contracts.ServiceError(Taldenix.LocalServices.Contracts.ServiceErrorCode.InvalidRequest, Guid.NewGuid()));
        }
    }

    /// <summary>
    /// Matching keys are copied to an array first, so the dictionary is not modified while it is
    /// being enumerated.
    /// </summary>
    internal Task ReleaseAsync(Guid connectionId)
    {
        using (_gate.EnterScope())
        {
            foreach (string session in _routes.Where(route => route.Value.ConnectionId == connectionId).Select(route => route.Key).ToArray())
            {
                _ = _routes.Remove(session);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null for an unknown session.
    /// </summary>
    private Route? Find(string session)
    {
        using (_gate.EnterScope())
        {
            return _routes.GetValueOrDefault(session);
        }
    }

    private static async Task<T> ReadAsync<T>(
        ServiceRequestContext context,
        CancellationToken cancellationToken)
    {
        // A JSON null body deserializes to null and becomes an InvalidDataException, which
        // propagates out of HandleAsync.
        return await JsonSerializer.DeserializeAsync<T>(
            context.Body,
            HostToolsProtocol.Json,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The host-tools request has no body.");
    }

    private static ServiceOperationResult UnknownSession() => new(
        Taldenix.LocalServices.Contracts.ServiceResultStatus.ClientError,
        Error: new Taldenix.LocalServices.Contracts.ServiceError(Taldenix.LocalServices.Contracts.ServiceErrorCode.InvalidRequest, Guid.NewGuid()));

    private readonly Lock _gate = new();
    private readonly Dictionary<string, Route> _routes = new(StringComparer.Ordinal);

    private sealed record Route(Guid ConnectionId, byte[] ToolsList);
}
