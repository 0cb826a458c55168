using System;

namespace Taldenix.Agent.Remote;

/// <summary>
/// An interaction tile for one in-flight interactive provider operation.
/// </summary>
/// <remarks>
/// <paramref name="Kind"/> selects which of the remaining fields are meaningful. The
/// <c>*ActionId</c> fields name the action ids the tile's controls fire.
/// </remarks>
public sealed record RemoteInteraction(
    string Kind,
    string Text,
    string? Uri,
    string? Code,
    DateTimeOffset? ExpiresAt,
    string CallbackField,
    string ContinueActionId,
    string CancelActionId,
    string RecheckActionId);
