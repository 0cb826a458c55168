using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Plugin;

/// <summary>Host package/update state.</summary>
public sealed record HostInstallStatus(string Version, string Build, string OperatingSystem, HostInstallOutcome? Latest);

/// <summary>Latest host update, rollback, or operation record.</summary>
public sealed record HostInstallOutcome(string UpdateId, string State, string Version, string? Reason, string LogPath);

/// <summary>A connection provider and its connections.</summary>
public sealed record ConnectionProviderView(string ProviderId, string Name, IReadOnlyList<ConnectionSummary> Connections);

/// <summary>A connection summary.</summary>
public sealed record ConnectionSummary(string ConnectionId, string Name);

/// <summary>A connection creation or edit draft.</summary>
public sealed record ConnectionDraftView(
    Guid DraftId,
    IReadOnlyList<ConnectionFieldView> Fields,
    IReadOnlyList<ConnectionActionView> Actions,
    ConnectionInteractionView? Interaction);

/// <summary>User interaction requested for a connection draft.</summary>
public sealed record ConnectionInteractionView(
    ConnectionInteractionKind Kind,
    string? Text,
    Uri? Uri,
    string? Code,
    DateTimeOffset? ExpiresAt,
    string? CallbackField,
    string? ContinueActionId,
    string? CancelActionId,
    string? RecheckActionId);
