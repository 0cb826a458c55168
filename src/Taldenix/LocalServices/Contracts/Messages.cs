/*
 * Immutable message records, all deriving from ServiceMessage; every one except
 * ProtocolErrorMessage carries an Epoch Guid.
 */
using System;

namespace Taldenix.LocalServices.Contracts;

public sealed record SubscribeMessage(Guid Epoch) : ServiceMessage;
public sealed record SubscribeAckMessage(Guid Epoch, Guid ConnectionId) : ServiceMessage;

public sealed record UnsubscribeMessage(Guid Epoch) : ServiceMessage;

public sealed record DrainingMessage(Guid Epoch) : ServiceMessage;

public sealed record StopMessage(Guid Epoch) : ServiceMessage;

/// <summary>
/// Error is nullable, so a health report may carry no error.
/// </summary>
public sealed record HealthMessage(
    Guid Epoch, Guid StoreId, StoreHealth State, ServiceError? Error) : ServiceMessage;

public sealed record ProtocolErrorMessage(ServiceError Error) : ServiceMessage;

/// <summary>
/// Payload stays an untyped JsonElement, and the deadline is an int count of milliseconds.
/// </summary>
public sealed record RequestMessage(
    Guid Epoch, Guid RequestId, string Operation,
    long ContextRevision, int DeadlineMilliseconds,
    System.Text.Json.JsonElement Payload) : ServiceMessage;

public sealed record AcceptedMessage(Guid Epoch, Guid RequestId) : ServiceMessage;
