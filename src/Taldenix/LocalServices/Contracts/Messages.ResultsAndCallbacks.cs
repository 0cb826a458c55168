/*
 * Immutable message records deriving from ServiceMessage, each carrying an Epoch: request results,
 * cancellations, named events, and capability callback requests with their results.
 */
using System.Text.Json;

namespace Taldenix.LocalServices.Contracts;

/// <summary>
/// Payload, Error and Revision are all nullable, and nothing here ties which one is set to Status.
/// </summary>
public sealed record ResultMessage(
    Guid Epoch,
    Guid RequestId,
    ServiceResultStatus Status,
    long? Revision,
    JsonElement? Payload,
    ServiceError? Error) : ServiceMessage;

public sealed record CancelMessage(Guid Epoch, Guid RequestId) : ServiceMessage;

public sealed record EventMessage(Guid Epoch, string Event, JsonElement Payload) : ServiceMessage;

/// <summary>
/// RequestId and OwnerLeaseId are optional, so a callback need not belong to a request or lease.
/// </summary>
public sealed record CapabilityRequestMessage(
    Guid Epoch,
    Guid CallbackId,
    Guid? RequestId,
    Guid? OwnerLeaseId,
    long ContextRevision,
    string Operation,
    int DeadlineMilliseconds,
    JsonElement Payload) : ServiceMessage;

/// <summary>
/// Shares the CallbackId field with CapabilityRequestMessage.
/// </summary>
public sealed record CapabilityResultMessage(
    Guid Epoch,
    Guid CallbackId,
    ServiceResultStatus Status,
    JsonElement? Payload,
    ServiceError? Error) : ServiceMessage;
