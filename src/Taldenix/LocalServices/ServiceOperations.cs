using System.Text.Json;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

/// <summary>
/// Result returned by one service operation call.
/// </summary>
/// <param name="Status">Operation execution status.</param>
/// <param name="Revision">Current record revision, when the operation produced one.</param>
/// <param name="Body">Operation response body.</param>
/// <param name="Error">Error shape, when the operation failed.</param>
public sealed record ServiceCallResult(
    ServiceResultStatus Status,
    long? Revision,
    byte[]? Body,
    ServiceError? Error);

/// <summary>
/// Result returned by one service callback.
/// </summary>
/// <param name="Status">Callback completion status.</param>
/// <param name="Payload">JSON payload returned to the service consumer.</param>
/// <param name="Error">Error shape, when the callback failed.</param>
public sealed record ServiceCallbackResult(
    ServiceResultStatus Status,
    JsonElement? Payload = null,
    ServiceError? Error = null);
