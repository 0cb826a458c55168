/*
 * Immutable records describe how a client lists providers and their connections, opens one
 * connection by provider and connection id, and receives a draft form of fields and actions in
 * return.
 */
namespace Taldenix.Agent.Remote;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.OAuthBroker.Client;
using Taldenix.Encryption.Relay;

/// <summary>
/// A RemoteConnectionOpen refers to a connection by pairing this ProviderId with one summary's
/// ConnectionId.
/// </summary>
public sealed record RemoteProvider(
    string ProviderId,
    string Name,
    IReadOnlyList<RemoteConnectionSummary> Connections);

public sealed record RemoteConnectionSummary(string ConnectionId, string Name);

/// <summary>Client -> agent: "open this connection".</summary>
public sealed record RemoteConnectionOpen(string ProviderId, string ConnectionId);

/// <summary>Agent -> client: the form (and optional interaction step) for an opened connection.</summary>
public sealed record RemoteConnectionDraft(
    Guid DraftId,
    IReadOnlyList<RemoteConnectionField> Fields,
    IReadOnlyList<RemoteConnectionAction> Actions,
    RemoteInteraction? Interaction);

/// <summary>
/// Rows, when not null, holds nested groups of fields, with each inner list forming one row;
/// Choices and Value may also be null.
/// </summary>
public sealed record RemoteConnectionField(
    string Name,
    string Label,
    string Kind,
    bool Required,
    IReadOnlyList<string>? Choices,
    string? Value,
    IReadOnlyList<IReadOnlyList<RemoteConnectionField>>? Rows);

/// <summary>
/// ActionId identifies the action, and Label is its display text.
/// </summary>
public sealed record RemoteConnectionAction(string ActionId, string Label);
