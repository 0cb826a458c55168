using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Remote;

/// <summary>
/// One value-edit for a connection's field.
/// </summary>
/// <param name="DraftId">The new connection's draft key to edit, or <c>Guid.Empty</c> when editing
/// an existing connection.</param>
/// <param name="Name">The field to edit.</param>
/// <param name="Value">A new non-secret value for <paramref name="Name"/>, or <c>null</c>.</param>
/// <param name="SecretEdit">A new secret value for <paramref name="Name"/>, or <c>null</c>.</param>
/// <param name="Rows">Structured rows for <paramref name="Name"/>, or <c>null</c>.</param>
public sealed record RemoteConnectionFieldSet(
    Guid DraftId,
    string Name,
    string? Value,
    string? SecretEdit,
    IReadOnlyList<IReadOnlyList<RemoteConnectionFieldValue>>? Rows);

/// <summary>
/// One configured row inside a structured remote edit.
/// </summary>
public sealed record RemoteConnectionFieldValue(
    string Name,
    string? Value,
    string? SecretEdit,
    IReadOnlyList<IReadOnlyList<RemoteConnectionFieldValue>>? Rows);

/// <summary>
/// One action run on a remote connection or a new-connection draft.
/// </summary>
/// <param name="DraftId">The new-connection draft key, or <c>Guid.Empty</c>.</param>
/// <param name="ActionId">The action's id.</param>
public sealed record RemoteConnectionActionRun(Guid DraftId, string ActionId);

/// <summary>A reference to a new-connection draft.</summary>
public sealed record RemoteConnectionDraftRef(Guid DraftId);

/// <summary>Result of saving a draft.</summary>
public sealed record RemoteConnectionSaved(string ConnectionId);

/// <summary>Names the connection to remove.</summary>
public sealed record RemoteConnectionRemove(string ConnectionId);
