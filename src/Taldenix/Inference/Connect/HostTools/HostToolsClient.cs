/*
 * Connects a session-keyed tool registry to a local service subscription in both directions.
 * Outgoing register, list, call and unregister requests are serialized to JSON and sent through
 * InvokeAsync, which turns any non-success status into an IOException. Service-initiated callbacks
 * arrive at AnswerAsync, which looks up, under the same lock, the handler that RegisterAsync
 * stored for the session. The handle returned by RegisterAsync owns unregistration: it drops the
 * local handler first, then tells the service unless the connection has already closed.
 */
using System.Text.Json;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.Inference.Connect.HostTools;

// Runs a tool call for a registered session. Returns the tool's result payload.
public delegate Task<JsonElement> HostToolsCallHandler(
    JsonElement parameters, CancellationToken cancellationToken);

public sealed class HostToolsClient : IAsyncDisposable
{
    /// <summary>
    /// Deadline passed with the register, list and unregister messages.
    /// </summary>
    const int MessageDeadline = 30_000;
    /// <summary>
    /// Tool calls get the largest int value as their deadline, so they are not held to
    /// MessageDeadline.
    /// </summary>
    const int CallDeadline = int.MaxValue;
    readonly IServiceSubscription _subscription;
    /// <summary>
    /// Guards _sessions, which RegisterAsync and UnregisterAsync change while AnswerAsync reads it
    /// for incoming callbacks.
    /// </summary>
    readonly Lock _gate = new();
    readonly Dictionary<string, HostToolsCallHandler> _sessions = new(StringComparer.Ordinal);

    internal HostToolsClient(IServiceSubscription subscription)
    {
        _subscription = subscription;
        // From here on, every service-initiated request on this subscription is routed to
        // AnswerAsync.
        _subscription.CallbackHandler = AnswerAsync;
    }

    public Task Closed => _subscription.Closed;

    // Registers a session; the returned handle unregisters it when disposed. Unregister is
    // skipped if the connection closed first.
    public async Task<IAsyncDisposable> RegisterAsync(
        string session, JsonElement toolsList, HostToolsCallHandler call,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(session);
        ArgumentNullException.ThrowIfNull(call);
        // The handler is stored before the service hears of the session, so a call the service
        // sends right after registering already finds it. Add throws on a duplicate session name
        // before any message goes out.
        using (_gate.EnterScope()) _sessions.Add(session, call);
        try
        {
            await InvokeAsync<HostToolsRegistration>("register", new HostToolsRegistration(session, toolsList),
                MessageDeadline, cancellationToken).ConfigureAwait(false);
            return new Registration(this, session);
        }
        catch
        {
            // Any failure, cancellation included, removes the handler again so the name can be
            // registered anew.
            using (_gate.EnterScope()) _sessions.Remove(session);
            throw;
        }
    }

    public async Task<JsonElement> ListAsync(string session, CancellationToken cancellationToken = default)
    {
        var tools = await InvokeAsync<HostToolsSession>("list", new HostToolsSession(session),
            MessageDeadline, cancellationToken).ConfigureAwait(false);
        // InvokeAsync returns null for an empty reply body, and that is treated as a protocol
        // error here.
        return tools ?? throw new InvalidDataException("The host-tools service returned no tool list.");
    }

    public async Task<JsonElement> CallAsync(
        string session, JsonElement parameters, CancellationToken cancellationToken = default)
    {
        var result = await InvokeAsync<HostToolsCall>("call", new HostToolsCall(session, parameters),
            CallDeadline, cancellationToken).ConfigureAwait(false);
        return result ?? throw new InvalidDataException("The host-tools service returned no tool result.");
    }

    public ValueTask DisposeAsync() => _subscription.DisposeAsync();

    async Task<JsonElement?> InvokeAsync<T>(
        string operation, T message, int deadline, CancellationToken cancellationToken)
    {
        using var body = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(message, HostToolsProtocol.Json));
        var result = await _subscription.InvokeAsync(operation, body, deadline,
            Taldenix.LocalServices.Contracts.ServiceRequestClass.Standard, cancellationToken).ConfigureAwait(false);
        // A reply that arrives after cancellation is discarded rather than returned.
        cancellationToken.ThrowIfCancellationRequested();
        if (result.Status != ServiceResultStatus.Success)
            throw new IOException($"The host-tools service did not complete {operation}: {result.Status}" +
                $"{(result.Error is null ? "" : $" ({result.Error.Code})")}.");
        var reply = result.Body;
        // RegisterAsync ignores the value, so only ListAsync and CallAsync depend on a non-empty
        // body.
        return reply is { Length: > 0 } ? JsonSerializer.Deserialize<JsonElement>(reply) : null;
    }

    // The only operation service-initiated on a host-tools connection: run a tool call for a
    // registered session through its handler.
    async ValueTask<ServiceCallbackResult> AnswerAsync(
        CapabilityRequestMessage request, CancellationToken cancellationToken)
    {
        // Any other operation, or a payload that deserializes to null, leaves toolCall null and
        // ends in the InvalidRequest reply below.
        var toolCall = request.Operation == "call"
            ? JsonSerializer.Deserialize<HostToolsCall>(request.Payload, HostToolsProtocol.Json)
            : null;
        HostToolsCallHandler? handler = null;
        if (toolCall is not null) using (_gate.EnterScope())
            handler = _sessions.GetValueOrDefault(toolCall.Session);
        // Unknown sessions, including ones already unregistered, get InvalidRequest with a fresh
        // Guid in the error.
        if (handler is null)
            return new ServiceCallbackResult(ServiceResultStatus.InvalidRequest, null,
                new ServiceError(ServiceErrorCode.InvalidRequest, Guid.NewGuid()));
        // Exceptions from the handler are not caught here and propagate to whatever invoked the
        // callback handler.
        var tool = await handler(toolCall!.Parameters, cancellationToken).ConfigureAwait(false);
        return new ServiceCallbackResult(ServiceResultStatus.Success, tool, null);
    }

    async Task UnregisterAsync(string session)
    {
        // Removing the handler locally first means no further callback reaches it, even if the
        // unregister message then fails.
        using (_gate.EnterScope()) _sessions.Remove(session);
        if (_subscription.Closed.IsCompleted) return;
        // CancellationToken.None keeps disposal from being cut short, but a non-success status
        // still throws out of DisposeAsync.
        await InvokeAsync<HostToolsSession>("unregister", new HostToolsSession(session),
            MessageDeadline, CancellationToken.None).ConfigureAwait(false);
    }

    sealed class Registration : IAsyncDisposable
    {
        readonly HostToolsClient _client;
        readonly string _session;
        int _disposed;

        public Registration(HostToolsClient client, string session) { _client = client; _session = session; }

        public async ValueTask DisposeAsync()
        {
            // Exchange lets only the first of several or concurrent DisposeAsync calls send the
            // unregister.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                await _client.UnregisterAsync(_session).ConfigureAwait(false);
        }
    }
}
